/*
 * Writes speaking (pronunciation) scores to an .xlsx workbook through ClosedXML: one sheet headed
 * by the school, class and subject labels, then a header row and one row per result with the
 * fields the database keeps for it.
 */
using ClosedXML.Excel;
using Elrator.Core.Models;

namespace Elrator.Core.Export;

public static class ExcelXlsxExporter
{
    /// <summary>
    /// Exactly thirteen labels, one per column from column 1; their order must match the column
    /// numbers the row loop writes, or headers and values drift apart.
    /// </summary>
    private static readonly string[] SpeakingHeaders =
    {
        "Waktu", "Kelas", "Kursi", "Siswa", "Bahasa", "Mesin", "Skor Total", "Akurasi",
        "Kelancaran", "Kata/Menit", "Teks Target", "Teks Terdengar", "Umpan Balik"
    };

    /// <summary>
    /// The results are read once, in their given order; an empty sequence still yields the label
    /// block and the header row.
    /// </summary>
    public static void ExportSpeakingScores(
        string filePath,
        IEnumerable<PronunciationCheckResultPayload> results,
        string schoolName,
        string classLabel,
        string subjectLabel)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Nilai Speaking");

        sheet.Cell(1, 1).Value = schoolName;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(2, 1).Value = "Kelas";
        sheet.Cell(2, 2).Value = classLabel;
        sheet.Cell(3, 1).Value = "Mata Pelajaran";
        sheet.Cell(3, 2).Value = subjectLabel;

        // Row 4 stays blank and separates the label block in rows 1 to 3 from the headers.
        const int headerRow = 5;
        for (int c = 0; c < SpeakingHeaders.Length; c++)
            sheet.Cell(headerRow, c + 1).Value = SpeakingHeaders[c];
        sheet.Row(headerRow).Style.Font.Bold = true;

        // Data starts on row 6, directly under the header row, and row advances by one per result.
        int row = headerRow + 1;
        foreach (var r in results)
        {
            sheet.Cell(row, 1).Value = r.EvaluatedAt;
            // The date format is set cell by cell on each data row, not once for the whole column.
            sheet.Cell(row, 1).Style.DateFormat.Format = "yyyy-MM-dd HH:mm";
            sheet.Cell(row, 2).Value = r.ClassName;
            sheet.Cell(row, 3).Value = r.SeatNumber;
            sheet.Cell(row, 4).Value = r.StudentName;
            sheet.Cell(row, 5).Value = r.Language;
            sheet.Cell(row, 6).Value = r.EngineMode;
            sheet.Cell(row, 7).Value = r.OverallScore;
            sheet.Cell(row, 8).Value = r.AccuracyScore;
            sheet.Cell(row, 9).Value = r.FluencyScore;
            sheet.Cell(row, 10).Value = r.WordsPerMinute;
            sheet.Cell(row, 11).Value = r.TargetText;
            sheet.Cell(row, 12).Value = r.HeardText;
            sheet.Cell(row, 13).Value = r.Feedback;
            row++;
        }

        // Widths are fitted only after every row is written, so long texts in the last rows are
        // measured too.
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
    }
}
