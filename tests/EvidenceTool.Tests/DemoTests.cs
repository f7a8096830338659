/*
 * Runs Demo.Run in a temporary root and checks what it leaves behind: a timeline sheet, three
 * capture sheets, and the earlier #02 and #03 snapshots moved aside by a retake. The second test
 * checks that a workbook passed in is written to in place, keeping the sheets it already had.
 */
using ClosedXML.Excel;

namespace EvidenceTool.Tests;

public sealed class DemoTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, removed with all its contents in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "evidence-demo-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Demo_WritesTimelineAndKeepsCapturesUpToTheRetake()
    {
        var path = Demo.Run(_root);

        using (var workbook = new XLWorkbook(path))
        {
            Assert.Equal("時系列", workbook.Worksheet(1).Name);
            var captures = workbook.Worksheets.Where(w => w.Name.StartsWith("#")).ToList();
            // Only three capture sheets remain because the retake discarded the later captures
            // before the demo continued.
            Assert.Equal(["エビデンス #01", "エビデンス #02", "エビデンス #03"], captures.Select(w => w.Cell(1, 1).GetString()));
            // The retake at #01 compared the second state with #01, so #02 shows the changes.
            Assert.Contains(captures[1].CellsUsed(), c => c.GetString() == "変更");
        }
        // Run returns the workbook path, and the workbook's folder is the session folder that
        // holds snapshots.
        var session = Path.GetDirectoryName(path)!;
        Assert.Equal(["01.json", "02.json", "03.json"],
            Directory.GetFiles(Path.Combine(session, "snapshots"), "0*.json").Select(Path.GetFileName).OrderBy(n => n));
        var moved = Directory.GetDirectories(Path.Combine(session, "取り直し前")).Single();
        // The moved folder's name ends with the first discarded sequence.
        Assert.EndsWith("_#02以降", moved);
        Assert.Equal(["02.json", "03.json"],
            Directory.GetFiles(Path.Combine(moved, "snapshots")).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void Demo_AppendsToTheGivenWorkbook()
    {
        Directory.CreateDirectory(_root);
        var given = Path.Combine(_root, "given.xlsx");
        using (var workbook = new XLWorkbook())
        {
            workbook.Worksheets.Add("既存").Cell(1, 1).Value = "残す";
            workbook.SaveAs(given);
        }

        // When a workbook path is given, Run writes into it and returns that same path.
        Assert.Equal(given, Demo.Run(_root, given));

        using var result = new XLWorkbook(given);
        Assert.Equal("残す", result.Worksheet("既存").Cell(1, 1).GetString());
        Assert.True(result.Worksheets.Contains("時系列"));
        Assert.Equal(3, result.Worksheets.Count(w => w.Name.StartsWith("#")));
    }
}
