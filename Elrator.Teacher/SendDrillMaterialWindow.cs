/*
 * The drill-material window's shared lesson-files folder, which the media player also opens its
 * file picker in.
 */
using System;
using System.IO;
using System.Windows;

namespace Elrator.Teacher;

public partial class SendDrillMaterialWindow : Window
{
    /// <summary>Documents\Elrator\Materi, created when missing.</summary>
    public static string GetTeacherLessonFilesFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Elrator", "Materi");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
