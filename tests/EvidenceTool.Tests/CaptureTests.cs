/*
 * Runs the capture flow end to end against a live database, in the same way the form calls it.
 * Each test reseeds cap_customers, captures through EvidenceService.CaptureAsync into a fresh
 * session, and checks the returned diffs, the session's snapshot files and the workbook. The
 * shared Targets JSON puts the table target first, so Diffs[0] is always the customers table. The
 * cases are a before/after change, a retake from an earlier sequence, a capture marked as a new
 * base, and a failing target that must leave nothing saved.
 */
using System.Drawing;
using ClosedXML.Excel;
using EvidenceTool.Models;
using EvidenceTool.Services;
using MySqlConnector;

namespace EvidenceTool.Tests;

/// <summary>The data capture (取得してExcel出力) against MariaDB, as the form calls it.</summary>
public sealed class CaptureTests : IDisposable
{
    /// <summary>
    /// The table target compares only name and status. It sets no key columns, so the key falls to
    /// the primary key id.
    /// </summary>
    private const string Targets = """
        [
          { "name": "顧客", "type": "table", "table": "cap_customers", "compareColumns": [ "name", "status" ] },
          { "name": "件数", "type": "sql", "sql": "SELECT status, COUNT(*) AS n FROM cap_customers GROUP BY status ORDER BY status" }
        ]
        """;

    /// <summary>
    /// Disposed after every test. Its Config builds an EvidenceConfig from a targets JSON string.
    /// </summary>
    private readonly Database _db = new();

    /// <summary>
    /// xUnit creates a new instance for each test, so the table is dropped and reseeded with the
    /// same three rows every time. This keeps the expected counts independent of test order.
    /// </summary>
    public CaptureTests()
    {
        Database.Execute(
            "DROP TABLE IF EXISTS cap_customers",
            "CREATE TABLE cap_customers (id INT PRIMARY KEY, name VARCHAR(20), status INT)",
            "INSERT INTO cap_customers VALUES (1, '山田', 0), (2, '佐藤', 0), (3, '田中', 1)");
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task CaptureBeforeAndAfterAChange_WritesBothSheetsAndTheTimeline()
    {
        var config = _db.Config(Targets);
        var session = EvidenceSession.StartNew(config.OutputRoot, "取得");

        // The first capture in a session has nothing to compare with, so every row comes back
        // Initial.
        var first = await EvidenceService.CaptureAsync(config, session, "初期状態");
        // One update (id 1), one insert (id 4) and one delete (id 2), with id 3 left alone, give
        // exactly one row of each status in the next capture.
        Database.Execute(
            "UPDATE cap_customers SET name = '山田太郎' WHERE id = 1",
            "INSERT INTO cap_customers VALUES (4, '鈴木', 1)",
            "DELETE FROM cap_customers WHERE id = 2");
        var second = await EvidenceService.CaptureAsync(config, session, "更新後");

        Assert.All(first.Diffs[0].Rows, r => Assert.Equal(RowStatus.Initial, r.Status));
        Assert.Equal(3, first.Diffs[0].Rows.Count);
        var customers = second.Diffs[0];
        Assert.Equal((1, 1, 1, 1), (customers.Count(RowStatus.Changed), customers.Count(RowStatus.Added),
            customers.Count(RowStatus.Deleted), customers.Count(RowStatus.Unchanged)));
        // Previous is the first capture, and the session folder is the output root joined with the
        // session name.
        Assert.Equal(1, second.Previous!.Sequence);
        Assert.Equal(Path.Combine(config.OutputRoot, session.Name), session.Directory);

        using var workbook = new XLWorkbook(second.ExcelPath);
        Assert.Equal("時系列", workbook.Worksheet(1).Name);
        // The timeline sheet comes first and lists the second capture as #02.
        Assert.Contains(workbook.Worksheet(1).CellsUsed(), c => c.GetString() == "#02");
        // Capture sheets are found by their title in A1, not by sheet name.
        var sheet = workbook.Worksheets.Single(w => w.Cell(1, 1).GetString() == "エビデンス #02");
        var changed = sheet.CellsUsed().Single(c => c.GetString() == "山田太郎");
        // A changed value is written in red, and column B of the same row holds the row's status
        // label.
        Assert.Equal(XLColor.FromHtml("#FF0000"), changed.Style.Font.FontColor);
        Assert.Equal("変更", sheet.Cell(changed.Address.RowNumber, 2).GetString());
        Assert.Equal(2, session.LastSequence);
    }

    [Fact]
    public async Task RetakeFromAnEarlierCapture_MovesLaterCapturesAndScreensAside()
    {
        var config = _db.Config(Targets);
        var session = EvidenceSession.StartNew(config.OutputRoot, "取り直し");
        // The order of steps matters: captures 1 and 2, then a screen tied to sequence 2, then
        // capture 3, then a status change on id 3 that the retake sees as one change against
        // capture 1.
        await EvidenceService.CaptureAsync(config, session, "1");
        await EvidenceService.CaptureAsync(config, session, "2");
        using (var image = new Bitmap(40, 30))
            session.SaveScreen(image, new ScreenInfo(1, DateTime.Now, 2, "画面01_120000.png"));
        await EvidenceService.CaptureAsync(config, session, "3");
        Database.Execute("UPDATE cap_customers SET status = 2 WHERE id = 3");

        // Retaking from sequence 1 reuses number 2, compares with capture 1, and discards captures
        // 2 and 3 together with the screen tied to sequence 2.
        var retake = await EvidenceService.CaptureAsync(config, session, "取り直し", baseSequence: 1);

        Assert.Equal(2, retake.Snapshot.Sequence);
        Assert.Equal(1, retake.Previous!.Sequence);
        Assert.Equal([2, 3], retake.DiscardedSequences);
        Assert.Equal(1, retake.DiscardedScreens);
        Assert.Equal(1, retake.Diffs[0].Count(RowStatus.Changed));
        Assert.Equal([1, 2], session.ListSnapshots().Select(s => s.Sequence));
        Assert.Empty(session.ListScreens());
        // The discarded set is moved under 取り直し前 with its snapshots and screens subfolders kept,
        // rather than deleted.
        var moved = Directory.GetDirectories(Path.Combine(session.Directory, "取り直し前")).Single();
        Assert.Equal(["02.json", "03.json"], Directory.GetFiles(Path.Combine(moved, "snapshots")).Select(Path.GetFileName).OrderBy(n => n));
        Assert.True(File.Exists(Path.Combine(moved, "screens", "画面01_120000.png")));

        using var workbook = new XLWorkbook(retake.ExcelPath);
        var captures = workbook.Worksheets.Where(w => w.Cell(1, 1).GetString().StartsWith("エビデンス")).ToList();
        Assert.Equal(["エビデンス #01", "エビデンス #02"], captures.Select(w => w.Cell(1, 1).GetString()));
        // B4 of the retake's sheet shows the text passed to this capture.
        Assert.Equal("取り直し", captures[1].Cell(4, 2).GetString());
    }

    [Fact]
    public async Task BaseCaptureComparesWithNothingAndTheLabelNamesBeforeAndAfter()
    {
        var config = _db.Config(Targets);
        var session = EvidenceSession.StartNew(config.OutputRoot, "前として取得");
        await EvidenceService.CaptureAsync(config, session, "1");

        // asBase starts a new baseline: it has no previous capture and no diffs against capture 1.
        // The next capture then compares with it, as sequence 2.
        var asBase = await EvidenceService.CaptureAsync(config, session, "基準", label: "登録", asBase: true);
        var after = await EvidenceService.CaptureAsync(config, session, "登録後", label: "登録");

        Assert.Null(asBase.Previous);
        Assert.True(asBase.Snapshot.IsBase);
        Assert.All(asBase.Diffs, d => Assert.False(d.HasPrevious));
        Assert.Equal(2, after.Previous!.Sequence);
        using var workbook = new XLWorkbook(after.ExcelPath);
        // Reads B5 of the capture sheet whose A1 title carries the two-digit sequence.
        string Kind(int sequence) => workbook.Worksheets
            .Single(w => w.Cell(1, 1).GetString() == $"エビデンス #{sequence:00}").Cell(5, 2).GetString();
        // The label yields 登録前 for the base capture, and the pair 登録前 / 登録後 for the capture that
        // follows it.
        Assert.Equal("登録前（前として取得：新しい基準）", Kind(2));
        Assert.Equal("登録前（比較元） / 登録後（今回）", Kind(3));
    }

    [Fact]
    public async Task MissingTableFailsWithoutSavingACapture()
    {
        var config = _db.Config("""[ { "name": "無い", "type": "table", "table": "cap_missing" } ]""");
        var session = EvidenceSession.StartNew(config.OutputRoot, "エラー");

        // The missing table makes the database raise, and the MySqlException reaches the caller as
        // is.
        await Assert.ThrowsAsync<MySqlException>(() => EvidenceService.CaptureAsync(config, session, "x"));

        // No sequence number is used up and no workbook is created, so a failed capture leaves the
        // session unchanged.
        Assert.Equal(0, session.LastSequence);
        Assert.False(File.Exists(session.ExcelPath));
    }
}
