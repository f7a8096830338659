/*
 * Exercises saving screen shots into a session and laying them out on the 画面時系列 and 画面一覧 sheets,
 * then reading the layout back after the workbook has been edited. Save mirrors one shot: it
 * builds a ScreenInfo tied to the session's last sequence, saves a blank bitmap, rewrites the
 * screen timeline from every saved screen and snapshot, and stores the rows the writer chose back
 * into the session. That last step lets later calls see earlier placements. PictureNames reads the
 * pictures through ClosedXML, while Crops reads the Open XML drawing parts directly to get each
 * picture's source rectangle.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using EvidenceTool.Models;
using EvidenceTool.Services;
using DrawingPicture = DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture;
using SourceRectangle = DocumentFormat.OpenXml.Drawing.SourceRectangle;

namespace EvidenceTool.Tests;

/// <summary>
/// What the form does with a shot (画面を保存, 続きを保存, retaking a screen): the session files and
/// the 画面時系列 and 画面一覧 sheets, and the layout read back from the workbook.
/// </summary>
public sealed class ScreenSheetTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "evidence-screens-" + Guid.NewGuid().ToString("N"));
    private readonly EvidenceSession _session;

    /// <summary>
    /// Every test works in one session started under its own temporary root.
    /// </summary>
    public ScreenSheetTests() => _session = EvidenceSession.StartNew(_root, "画面");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>The steps of MainForm.CaptureScreenAsync after the shot, with a plain image.</summary>
    private ScreenInfo Save(int number, int part, DateTime takenAt, int height, IReadOnlyList<ScreenInfo>? replaced = null, int? startRow = null)
    {
        // The file name is built from the number, the part and the time taken. It also becomes the
        // picture's name, so two shots of the same part within one second share a name.
        var info = new ScreenInfo(number, takenAt, _session.LastSequence, ScreenInfo.MakeFileName(number, part, takenAt),
            "Chrome", "タイトル", "ウィンドウ全体（表示範囲）", "メモ", part);
        using (var image = new Bitmap(200, height))
            _session.SaveScreen(image, info, replaced);
        // replaced and startRow are passed through, so the writer can reuse a retaken screen's row
        // or start at a chosen row instead of the next free one.
        var timeline = ExcelWriter.WriteScreenTimeline(_session.ExcelPath, new ScreenTimelineSource(
            _session.ListScreens(), _session.ListSnapshots(), _session.ScreenPath, replaced, startRow));
        // Storing the returned layout is what gives the session's screens their Row and EndRow for
        // the next call.
        _session.SaveScreenLayout(timeline!.Screens);
        // Returns the session's stored copy, which includes the rows that were just saved.
        return _session.ListScreens().Single(s => s.Number == number && s.Part == part);
    }

    private static List<string> PictureNames(string path)
    {
        using var workbook = new XLWorkbook(path);
        return workbook.Worksheet("画面時系列").Pictures.Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    /// <summary>Each picture's name and the bottom of its crop (empty when uncropped).</summary>
    private static List<string> Crops(string path)
    {
        // Opened read-only with the Open XML SDK, because the crop is read from each picture's
        // SourceRectangle.
        using var reopened = SpreadsheetDocument.Open(path, false);
        // Builds name:bottom pairs, with the bottom left empty when uncropped, and sorts them
        // ordinally so the result does not depend on sheet or drawing order.
        return reopened.WorkbookPart!.WorksheetParts
            .SelectMany(p => p.DrawingsPart?.WorksheetDrawing?.Descendants<DrawingPicture>() ?? [])
            .Select(p => p.NonVisualPictureProperties!.NonVisualDrawingProperties!.Name!.Value + ":" + p.BlipFill!.GetFirstChild<SourceRectangle>()?.Bottom?.Value)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    [Fact]
    public void NewScreenContinuationAndRetake_AreWrittenInPlace()
    {
        var first = Save(1, 1, new DateTime(2026, 12, 1, 10, 0, 0), 300);
        var second = Save(1, 2, new DateTime(2026, 12, 1, 10, 1, 0), 200);

        Assert.Equal(ExcelWriter.FirstScreenRow, first.Row);
        // The first screen starts at FirstScreenRow, and its second part starts on the row just
        // below the first part's end.
        Assert.Equal(first.EndRow + 1, second.Row);
        using (var workbook = new XLWorkbook(_session.ExcelPath))
        {
            // The heading on the first row marks screens taken before any capture, since the
            // session's last sequence is still 0.
            Assert.Equal("■ データ取得前に撮影した画面", workbook.Worksheet("画面時系列").Cell(first.Row, 1).GetString());
            var list = workbook.Worksheet("画面一覧");
            Assert.Equal("画面01（2枚）", list.Cell(5, 1).GetString());
            // Row 5 of the list puts both parts of screen 1 on one line, with their start rows
            // joined in column F.
            Assert.Equal($"{first.Row}、{second.Row}", list.Cell(5, 6).GetString());
        }

        // Retaking part 1 with replaced set keeps its row and swaps the picture. The old file
        // moves into a folder under 取り直し前 whose name ends with the screen name.
        var retaken = Save(1, 1, new DateTime(2026, 12, 1, 10, 2, 0), 300, [first]);

        Assert.Equal(first.Row, retaken.Row);
        // The first part's old picture is gone, while the continuation's picture stays.
        Assert.Equal(["画面01-2_100100", "画面01_100200"], PictureNames(_session.ExcelPath));
        var moved = Directory.GetDirectories(Path.Combine(_session.Directory, "取り直し前")).Single();
        Assert.EndsWith("_画面01", moved);
        Assert.True(File.Exists(Path.Combine(moved, "screens", first.FileName)));
        Assert.Equal([first.Number, second.Number], _session.ListScreens().Select(s => s.Number));
        // A retake within the same second keeps the file name, and so the picture's name.
        Save(1, 1, retaken.TakenAt, 300, [retaken]);
        Assert.Equal(["画面01-2_100100", "画面01_100200"], PictureNames(_session.ExcelPath));

        // A start row inside a placed screen is where the form asks before overlapping it.
        var overlap = (first.Row + first.EndRow) / 2;
        // overlap is a row halfway through screen 1, so ScreenAtRow finds screen 1 there after
        // RefreshScreenLayout has rebuilt the layout from the workbook.
        Assert.Equal(1, ExcelWriter.ScreenAtRow(ExcelWriter.RefreshScreenLayout(_session.ExcelPath, _session.ListScreens(), _session.ScreenPath), overlap)!.Number);
        var placed = Save(2, 1, new DateTime(2026, 12, 1, 10, 3, 0), 100, startRow: overlap);
        // Given that start row, the writer places screen 2 exactly there even though it overlaps
        // screen 1.
        Assert.Equal(overlap, placed.Row);
    }

    [Fact]
    public void RowsEditedInTheListAndPicturesMovedOrCropped_AreTakenBack()
    {
        var first = Save(1, 1, new DateTime(2026, 12, 1, 9, 0, 0), 150);
        var second = Save(2, 1, new DateTime(2026, 12, 1, 9, 5, 0), 150);
        using (var workbook = new XLWorkbook(_session.ExcelPath))
        {
            // Row 6 is screen 2's line in the list, and its row cell is edited to 120 to move it.
            workbook.Worksheet("画面一覧").Cell(6, 6).Value = "120";
            // Making picture 1 600 px tall pushes its end row further down once the layout is read
            // back.
            workbook.Worksheet("画面時系列").Pictures.Single(p => p.Name == "画面01_090000").WithSize(200, 600);
            workbook.SaveAs(_session.ExcelPath);
        }
        using (var document = SpreadsheetDocument.Open(_session.ExcelPath, true))
        {
            foreach (var part in document.WorkbookPart!.WorksheetParts)
            {
                foreach (var picture in part.DrawingsPart?.WorksheetDrawing?.Descendants<DrawingPicture>().ToList() ?? [])
                    picture.BlipFill!.InsertAfter(new SourceRectangle { Bottom = 25000 }, picture.BlipFill.Blip);
                part.DrawingsPart?.WorksheetDrawing?.Save();
            }
        }

        // Reads the rows and picture sizes back from the workbook, taking the edited list row for
        // screen 2.
        var layout = ExcelWriter.RefreshScreenLayout(_session.ExcelPath, _session.ListScreens(), _session.ScreenPath);

        Assert.Equal(120, layout[1].Row);
        // 600 px at 0.75 pt a pixel over 15 pt rows, below the heading rows.
        Assert.True(layout[0].EndRow > first.EndRow + 15);
        // The refresh returns the layout without storing it, so the session keeps the old row
        // until the next Save stores one.
        Assert.Equal(second.Row, _session.ListScreens()[1].Row);

        Save(3, 1, new DateTime(2026, 12, 1, 9, 10, 0), 100);
        Assert.Equal(120, _session.ListScreens()[1].Row);
        // Rewriting the sheet keeps the crops set on existing pictures, while the new picture has
        // none.
        Assert.Equal(["画面01_090000:25000", "画面02_090500:25000", "画面03_091000:"], Crops(_session.ExcelPath));
    }
}
