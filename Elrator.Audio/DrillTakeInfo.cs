/*
 * Describes one saved practice recording by its file path, file name, creation time and size in
 * bytes.
 */
using System;





using Elrator.Audio;




using System.Threading.Channels;


using Concentus;

using Concentus.Structs;

using Elrator.Core;

using NAudio.CoreAudioApi;

using NAudio.Dsp;

using NAudio.Wave;

using NAudio.Wave.Compression;



namespace Elrator.Audio

{
    public sealed record DrillTakeInfo(string FilePath, string FileName, DateTime CreatedAt, long SizeBytes);
}
