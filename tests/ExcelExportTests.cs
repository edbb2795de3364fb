/*
 * Writes two pronunciation results to an xlsx file with the speaking-score exporter and reads the
 * file back with ClosedXML. It checks that the school, class and subject appear somewhere on the
 * first sheet, and that each result lands in its own row with values in fixed columns.
 */
using ClosedXML.Excel;
using Elrator.Core.Export;
using Elrator.Core.Models;

namespace Elrator.Tests;

public class ExcelExportTests
{
    [Fact]
    public void SpeakingScoresLandInAWorkbookWithTheirLabels()
    {
        using var dir = new TempDir();
        var path = dir.File("speaking.xlsx");
        var results = new[]
        {
            new PronunciationCheckResultPayload { ClassName = "X-1", SeatNumber = 3, StudentName = "Ani", OverallScore = 91, AccuracyScore = 95, FluencyScore = 87, WordsPerMinute = 110, TargetText = "Good morning", HeardText = "good morning", Feedback = "Bagus", EvaluatedAt = new DateTime(2026, 5, 4, 9, 30, 0) },
            new PronunciationCheckResultPayload { ClassName = "X-1", SeatNumber = 7, StudentName = "Budi", Language = "ar", EngineMode = "CloudPro", OverallScore = 64, HeardText = "sabah" }
        };

        ExcelXlsxExporter.ExportSpeakingScores(path, results, "SMA Negeri 1", "X-1", "Bahasa Inggris");

        using var book = new XLWorkbook(path);
        var values = book.Worksheet(1).CellsUsed().Select(c => c.GetFormattedString()).ToList();
        Assert.Contains("SMA Negeri 1", values);
        Assert.Contains("X-1", values);
        Assert.Contains("Bahasa Inggris", values);
        // Rows are found by student name in column 4. Column 1 holds the evaluation time and 3 the
        // seat; 7 to 10 hold the overall, accuracy, fluency and words-per-minute scores; 11 to 13
        // hold target text, heard text and feedback.
        var ani = book.Worksheet(1).RowsUsed().Single(r => r.Cell(4).GetString() == "Ani");
        Assert.Equal(new object[] { 3d, 91d, 95d, 87d, 110d }, new[] { 3, 7, 8, 9, 10 }.Select(c => (object)ani.Cell(c).GetDouble()));
        Assert.Equal(new DateTime(2026, 5, 4, 9, 30, 0), ani.Cell(1).GetDateTime());
        Assert.Equal(("Good morning", "good morning", "Bagus"), (ani.Cell(11).GetString(), ani.Cell(12).GetString(), ani.Cell(13).GetString()));
        var budi = book.Worksheet(1).RowsUsed().Single(r => r.Cell(4).GetString() == "Budi");
        // Columns 5 and 6 hold the language and the engine mode.
        Assert.Equal(("ar", "CloudPro", 64d, "sabah"), (budi.Cell(5).GetString(), budi.Cell(6).GetString(), budi.Cell(7).GetDouble(), budi.Cell(12).GetString()));
    }
}
