/*
 * Writes comparison evidence into an Excel workbook with ClosedXML and keeps a set of
 * screen-capture sheets in step with it. AppendSheet adds a data sheet for one snapshot, rebuilds
 * the "時系列" summary sheet from the whole history, and can also refresh the screen sheets.
 * WriteScreenTimeline refreshes only the screen sheets. Sheets are found by the title text in cell
 * A1 rather than by sheet name, so renamed sheets are still recognised. Around the single SaveAs,
 * the Open XML SDK is used to record picture crops first, and afterwards to drop deleted picture
 * anchors and then put the crops back, in that order. Screen placement travels in ScreenInfo
 * records (Number, Part, Row, EndRow), which callers pass in and get back in ScreenTimelineResult.
 */
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using EvidenceTool.Config;
using EvidenceTool.Models;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using DrawingPicture = DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using SourceRectangle = DocumentFormat.OpenXml.Drawing.SourceRectangle;

namespace EvidenceTool.Services;

/// <summary>
/// Holds no state of its own: every method works on the workbook or file passed to it, and the
/// constants below tie the writers and readers of each sheet layout together.
/// </summary>
public static class ExcelWriter
{
    /// <summary>NULL と空文字を区別するためのマーク</summary>
    private const string NullText = "(NULL)";

    /// <summary>区分・判定の2列</summary>
    private const int FixedColumns = 2;

    /// <summary>列幅の上限（文字数）。値はセルを超えて右へ表示される</summary>
    private const int MaxColumnWidth = 60;

    /// <summary>「画面時系列」シート</summary>
    private const string ScreenTimelineSheetName = "画面時系列";
    /// <summary>
    /// FindSheet looks this text up in A1. If it changes, sheets in existing workbooks are no
    /// longer found and a fresh screen timeline sheet is created next to them.
    /// </summary>
    private const string ScreenTimelineTitle = "画面時系列（全画面のまとめ）";
    /// <summary>
    /// Also serves as a format marker. UpdateScreenSheets deletes and rebuilds a titled sheet whose
    /// A2 differs from this text, and RefreshScreenLayout leaves the screen list untouched in that
    /// case. Editing the wording therefore rebuilds every existing screen timeline on the next
    /// write.
    /// </summary>
    private const string ScreenTimelineNote =
        "「画面を保存」で撮影した画面を、撮影順に下へ追記しています" +
        "（「開始行」を指定した場合はその行から）。" +
        "各画面は撮影時点で最後に「取得」したデータに紐づけています。手で動かした画像はそのまま残ります。";

    /// <summary>「画面一覧」シート</summary>
    private const string ScreenListSheetName = "画面一覧";
    /// <summary>
    /// WriteScreenList deletes and recreates the sheet carrying this title, and ReadScreenListRows
    /// reads user-edited rows back from it.
    /// </summary>
    private const string ScreenListTitle = "画面一覧（画面時系列シートの目次）";

    /// <summary>画面時系列シートの行の高さ（ポイント）。画像を貼るのに必要な行数はこの高さから出す</summary>
    private const double ScreenRowHeight = 15;

    /// <summary>撮影日時・紐づくデータ・ブラウザー・画面・撮影方法・操作メモ・区分名の行数</summary>
    private const int ScreenInfoRows = 7;

    /// <summary>取得ごとの見出しが使う行数（見出しと空き行）</summary>
    private const int GroupHeaderRows = 2;

    /// <summary>画面が1つも置かれていないときの最初の行</summary>
    public const int FirstScreenRow = 4;

    /// <summary>「時系列」シート</summary>
    private const string TimelineSheetName = "時系列";
    /// <summary>
    /// FindSheet uses this title to place the screen timeline sheet after it and to build data
    /// links. WriteTimeline deletes the old sheet only when both the name and this title match.
    /// </summary>
    private const string TimelineTitle = "時系列（全取得のまとめ）";

    /// <summary>色の意味</summary>
    private static readonly XLColor KeyHeaderFont = XLColor.FromHtml("#00A040");  // 主キー列の見出し
    private static readonly XLColor CompareHeaderFont = XLColor.FromHtml("#0066CC"); // 比較対象列の見出し
    private static readonly XLColor HeaderFill = XLColor.FromHtml("#E7E6E6");    // 見出し行の背景
    private static readonly XLColor BeforeFill = XLColor.FromHtml("#EDEDED");    // 前の行（グレー）
    private static readonly XLColor AfterFill = XLColor.FromHtml("#FFF2CC");     // 後の行（薄い黄色）
    private static readonly XLColor DiffFont = XLColor.FromHtml("#FF0000");      // 変化した値の文字（赤）
    private static readonly XLColor NullFont = XLColor.FromHtml("#A6A6A6");      // NULLマークの文字（グレー）
    private static readonly XLColor InfoFont = XLColor.FromHtml("#7F7F7F");      // 補足説明の文字
    private static readonly XLColor WarningFont = XLColor.FromHtml("#C65911");   // 注意の文字（オレンジ）
    private static readonly XLColor LinkFont = XLColor.FromHtml("#0563C1");      // リンクの文字（青）

    /// <summary>
    /// Excelファイルにシートを追記する。
    /// ファイルが無ければ作り、シートが存在していても別名にして必ず新規作成する。
    /// </summary>
    public static ScreenTimelineResult? AppendSheet(
        string path, Snapshot snapshot, Snapshot? previous, IReadOnlyList<TableDiff> diffs,
        IReadOnlyList<string> removedTargets, IReadOnlyList<Snapshot> history, IReadOnlyList<TargetConfig> targets,
        IReadOnlyList<Snapshot>? discarded = null, ScreenTimelineSource? screens = null)
    {
        // 「時系列」シートは取得ごとに最新のデータで作り直すため、両シートを先に書いてから1回だけ保存する。
        // エクセルが図のトリミング（元に戻す頂点）を作り直してしまうため、保存の前後に退避して戻す
        var crops = ReadCrops(path);
        // An existing file keeps all its earlier data and screen sheets, and new sheets are added
        // to it. Without a file, an empty workbook is started and created on save.
        using var workbook = File.Exists(path) ? new XLWorkbook(path) : new XLWorkbook();

        // 再取得で差し替える取得のデータシートを削除する
        foreach (var old in discarded ?? [])
        {
            // A discarded snapshot's sheet is recognised by the same text this method writes: A1
            // "エビデンス #NN" and B2 holding the taken-at time from the 取得日時 row. Both must match, so
            // another sheet with the same sequence number but a different time survives. These
            // formats must stay in step with the writes below.
            var takenAt = old.TakenAt.ToString("yyyy-MM-dd HH:mm:ss");
            // The matches are copied into a list first, because sheets are deleted inside the
            // loop.
            foreach (var sheet in workbook.Worksheets
                .Where(w => w.Cell(1, 1).GetString() == $"エビデンス #{old.Sequence:00}"
                    && w.Cell(2, 2).GetString() == takenAt)
                .ToList())
            {
                sheet.Delete();
            }
        }

        // The name is the sequence plus the time, e.g. sequence 3 taken at 14:05:09 gives
        // "#03_140509". UniqueSheetName adds "(2)", "(3)" and so on when that name is already
        // used.
        var worksheet = workbook.Worksheets.Add(UniqueSheetName(workbook, $"#{snapshot.Sequence:00}_{snapshot.TakenAt:HHmmss}"));
        worksheet.Style.Font.FontName = "Meiryo UI";
        worksheet.Style.Font.FontSize = 10;

        // The label is trimmed before "前" or "後" is appended, so a label " 登録 " gives "登録前" and
        // "登録後".
        var kinds = new KindLabels($"{snapshot.Label.Trim()}前", $"{snapshot.Label.Trim()}後", snapshot.IsBase);

        // The layout is a title in row 1, six info rows from row 2, optional warning rows in
        // column B, then one blank row before the first table.
        int row = 1;
        worksheet.Cell(row, 1).Value = $"エビデンス #{snapshot.Sequence:00}";
        worksheet.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(14);
        row++;

        WriteInfo(worksheet, row++, "取得日時", snapshot.TakenAt.ToString("yyyy-MM-dd HH:mm:ss"));
        // With no previous snapshot, both 比較元 and 区分 show the initial note, which reads
        // differently for a base capture and a first capture.
        WriteInfo(worksheet, row++, "比較元", previous == null
            ? $"なし（{kinds.InitialNote}）"
            : $"#{previous.Sequence:00}  {previous.TakenAt:yyyy-MM-dd HH:mm:ss}"
              + (previous.Memo.Length > 0 ? $"  {previous.Memo}" : ""));
        WriteInfo(worksheet, row++, "メモ", snapshot.Memo);
        WriteInfo(worksheet, row++, "区分", previous == null
            ? $"{kinds.Before}（{kinds.InitialNote}）"
            : $"{kinds.Before}（比較元） / {kinds.After}（今回）");
        WriteInfo(worksheet, row++, "設定ファイル", snapshot.ConfigPath);
        // This warns only when the previous snapshot recorded a config path and it differs from
        // the current one, ignoring case.
        if (previous != null && previous.ConfigPath.Length > 0
            && !string.Equals(previous.ConfigPath, snapshot.ConfigPath, StringComparison.OrdinalIgnoreCase))
        {
            worksheet.Cell(row, 2).Value = $"※ 比較元とは別の設定ファイルです（比較元：{previous.ConfigPath}）";
            worksheet.Cell(row++, 2).Style.Font.SetFontColor(WarningFont);
        }
        // Removed targets get no table at all, so this warning row is the only trace of them on
        // the sheet.
        if (removedTargets.Count > 0)
        {
            worksheet.Cell(row, 2).Value = $"※ 比較元にあり、今回の設定ファイルに無い取得対象（出力なし）：{string.Join("、", removedTargets)}";
            worksheet.Cell(row++, 2).Style.Font.SetFontColor(WarningFont);
        }
        row++;

        foreach (var diff in diffs)
        {
            // WriteTable returns the last row it wrote, so adding 2 leaves exactly one blank row
            // between tables.
            row = WriteTable(worksheet, row, diff, kinds) + 2;
        }

        // Widths are set after every table is written, so that AdjustToContents measures all
        // values.
        AdjustColumnWidths(worksheet, kinds);
        // The timeline is rebuilt from the full history on each call, so it always reflects the
        // latest set of snapshots, including any replaced ones.
        WriteTimeline(workbook, history, targets);
        // Starting with an empty name list makes RemovePictures return at once when no screen
        // sheets are updated.
        var pictures = ("", new List<string>());
        // When screens is null, the screen sheets are left as they are and the method returns
        // null.
        var result = screens == null ? null : UpdateScreenSheets(workbook, screens, out pictures);
        // GetFullPath lets a bare file name resolve to the current directory, and missing folders
        // are created before saving.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        workbook.SaveAs(path);
        // RemovePictures opens the file that SaveAs just wrote, so it must come after the save.
        // From the drawing of the named sheet it removes, for each name in the deleted list, the
        // first picture anchor of that name, and any image part that no remaining picture points to.
        RemovePictures(path, pictures);
        // Crops are matched by sheet name and picture name, so a picture re-added under a name
        // that had a crop receives that crop again.
        RestoreCrops(path, crops);
        return result;
    }

    /// <summary>次の画面を書く行（置いてある画面の終端行の3行下。画面が無ければ最初の行）</summary>
    public static int NextScreenRow(IEnumerable<ScreenInfo> screens)
        => screens.Where(s => s.Row > 0).Select(s => s.EndRow + 3).DefaultIfEmpty(FirstScreenRow).Max();

    /// <summary>指定の行にかかっている画面</summary>
    public static ScreenInfo? ScreenAtRow(IEnumerable<ScreenInfo> screens, int row)
        => screens.FirstOrDefault(s => s.Row > 0 && s.Row <= row && row <= s.EndRow);

    /// <summary>
    /// 「画面時系列」シートの図と「画面一覧」の行から、画面の行と終端行を合わせ直す。
    /// ファイルや今の形式の画面時系列シートが無ければ、そのまま返す
    /// </summary>
    public static IReadOnlyList<ScreenInfo> RefreshScreenLayout(
        string path, IReadOnlyList<ScreenInfo> screens, Func<ScreenInfo, string> imagePath)
    {
        // Without a file, the caller's list instance is returned unchanged.
        if (!File.Exists(path)) return screens;
        using var workbook = new XLWorkbook(path);
        var timeline = FindSheet(workbook, ScreenTimelineTitle);
        // Only a sheet in the current format is trusted. An old-format sheet would be rebuilt on
        // the next write anyway.
        if (timeline == null || timeline.Cell(2, 1).GetString() != ScreenTimelineNote) return screens;
        // User edits to rows in the list sheet are applied first, and end rows are then recomputed
        // from the text and pictures at those rows.
        return RefreshLayout(timeline, ApplyScreenListRows(workbook, screens), imagePath);
    }

    /// <summary>
    /// 「画面一覧」で直した行を合わせる。枚数の合う画面だけ、その行へ置き直す
    /// </summary>
    private static List<ScreenInfo> ApplyScreenListRows(XLWorkbook workbook, IEnumerable<ScreenInfo> screens)
    {
        var result = screens.ToList();
        foreach (var (number, rows) in ReadScreenListRows(workbook))
        {
            // These are the placed parts of one screen number, ordered by Part, so the nth listed
            // row goes to the nth part. For example, "10、45" for screen 3 with parts 1 and 2
            // placed moves part 1 to row 10 and part 2 to row 45.
            var indexes = Enumerable.Range(0, result.Count)
                .Where(i => result[i].Number == number && result[i].Row > 0)
                .OrderBy(i => result[i].Part)
                .ToList();
            // When the counts differ, the row cannot be matched part by part, so the whole entry
            // is ignored.
            if (indexes.Count != rows.Count) continue; // 枚数の違う行番号は合わせない

            // EndRow is set equal to the new Row here. RefreshLayout recomputes it for the main
            // list, and unchanged parts keep their original record.
            for (var i = 0; i < indexes.Count; i++)
                if (result[indexes[i]].Row != rows[i])
                    result[indexes[i]] = result[indexes[i]] with { Row = rows[i], EndRow = rows[i] };
        }
        return result;
    }

    /// <summary>「画面一覧」に書かれている行（画面ごとの欄から読む）</summary>
    private static Dictionary<int, List<int>> ReadScreenListRows(XLWorkbook workbook)
    {
        var result = new Dictionary<int, List<int>>();
        var list = FindSheet(workbook, ScreenListTitle);
        if (list == null) return result;
        // The rows column is found by its header text in row 4, which matches the header row
        // WriteScreenList writes. If it is missing, nothing is read.
        var lastColumn = list.LastColumnUsed()?.ColumnNumber() ?? 0;
        var rowColumn = Enumerable.Range(1, lastColumn)
            .FirstOrDefault(c => list.Cell(4, c).GetString() == "画面時系列の行");
        if (rowColumn == 0) return result;
        var lastRow = list.LastRowUsed()?.RowNumber() ?? 0;
        // Data rows begin at row 5, directly under the headers.
        for (var r = 5; r <= lastRow; r++)
        {
            // Column A must begin with 画面 followed by digits. For example, "画面03（2枚）" yields
            // screen number 3.
            var match = System.Text.RegularExpressions.Regex.Match(list.Cell(r, 1).GetString(), "^画面(\\d+)");
            if (!match.Success) continue;
            // The cell is split on the ideographic comma, commas and whitespace, e.g. "12、 40"
            // gives 12 and 40. An empty cell splits into one empty string, which fails the check
            // below.
            var parts = System.Text.RegularExpressions.Regex.Split(list.Cell(r, rowColumn).GetString().Trim(), "[、,，\\s]+");
            // Every value must parse and be at least FirstScreenRow, otherwise the whole entry is
            // skipped. A later row with the same screen number overwrites an earlier one.
            if (parts.All(v => int.TryParse(v, out var value) && value >= FirstScreenRow))
                result[int.Parse(match.Groups[1].Value)] = parts.Select(int.Parse).ToList();
        }
        return result;
    }

    /// <summary>
    /// 置いてある画面の終端行を、本文の行と図の寸法から出し直す（撮影後に拡大・縮小した図にも合わせる）
    /// </summary>
    private static List<ScreenInfo> RefreshLayout(
        IXLWorksheet ws, IEnumerable<ScreenInfo> screens, Func<ScreenInfo, string> imagePath)
    {
        var all = screens.ToList();
        // The whole list serves both as the screens to match and as the set that bounds the row
        // windows.
        var pictures = MatchPictures(ws, all, all);
        // Unplaced screens (Row 0) pass through unchanged. A placed screen without a matched
        // picture gets 0 from the picture side, so its end row comes from its text alone.
        return all.Select(s => s.Row == 0 ? s : s with
        {
            // 本文と図のうち、下まで伸びているほうを終端とする
            EndRow = Math.Max(
                TextEndRow(ws, s),
                pictures.TryGetValue((s.Number, s.Part), out var picture)
                    ? PictureEndRow(picture, imagePath(s))
                    : 0),
        }).ToList();
    }

    /// <summary>画面ごとの図を、図の名前と置かれている行から探す</summary>
    private static Dictionary<(int Number, int Part), IXLPicture> MatchPictures(
        IXLWorksheet ws, IReadOnlyList<ScreenInfo> targets, IEnumerable<ScreenInfo> screens)
    {
        var found = new Dictionary<(int, int), IXLPicture>();
        // Each picture is claimed by at most one screen, even when two screens would accept it.
        var used = new HashSet<IXLPicture>();

        // まず図の名前（画像ファイルの名前）で決める
        foreach (var screen in targets.Where(s => s.Row > 0))
        {
            // This takes the first unclaimed picture whose name equals the screen's image file
            // name without extension, as set by AddScreenPicture.
            var picture = ws.Pictures.FirstOrDefault(p => p.Name == PictureName(screen) && !used.Contains(p));
            if (picture == null) continue;
            found[(screen.Number, screen.Part)] = picture;
            used.Add(picture);
        }

        // 名前で見つからないもの（名前を変えられた図）は、その画面の行から次の画面の行までにある、
        // どの画面の名前でもない図を、左上から順に選ぶ
        var anchors = targets.Concat(screens)
            .Where(s => s.Row > 0)
            .Select(s => s.Row)
            .Distinct()
            .OrderBy(r => r)
            .ToList();

        // The second pass handles only placed screens that the name pass left unmatched.
        foreach (var screen in targets.Where(s => s.Row > 0 && !found.ContainsKey((s.Number, s.Part))))
        {
            // This is the next placed row below this screen. Because FirstOrDefault returns 0 for
            // the last screen, the window has no lower bound. For example, with anchors 4, 30 and
            // 60, a screen at row 30 searches rows 30 to 59.
            var start = anchors.FirstOrDefault(r => r > screen.Row);
            // A picture still carrying the name of any placed screen is never taken, even if it
            // has been dragged into this screen's rows. Among the rest, the topmost and then
            // leftmost picture wins.
            var picture = ws.Pictures
                .Where(p => !used.Contains(p)
                            && !targets.Concat(screens).Any(o => o.Row > 0 && p.Name == PictureName(o)))
                .Where(p => p.TopLeftCell.Address.RowNumber >= screen.Row
                            && (start == 0 || p.TopLeftCell.Address.RowNumber < start))
                .OrderBy(p => p.TopLeftCell.Address.RowNumber)
                .ThenBy(p => p.TopLeftCell.Address.ColumnNumber)
                .FirstOrDefault();
            if (picture == null) continue;
            found[(screen.Number, screen.Part)] = picture;
            used.Add(picture);
        }
        // Keys are (Number, Part). Screens with no picture found are simply absent, and callers
        // treat that as "no picture".
        return found;
    }

    /// <summary>
    /// 図が置かれている終端の行。図の高さが分からないときは画像ファイルの高さから出す
    /// </summary>
    private static int PictureEndRow(IXLPicture picture, string image)
    {
        // A picture that moves and sizes with cells has a bottom-right cell, and its row plus one
        // is taken as the end.
        if (picture.Placement == XLPicturePlacement.MoveAndSize
            && picture.BottomRightCell is { } bottomRight)
            // セルに合わせて移動・サイズ変更する図は、右下のセルから終端の行が分かる
            return bottomRight.Address.RowNumber + 1;

        // Otherwise the end is worked out from the top-left row.
        var start = picture.TopLeftCell.Address.RowNumber;
        // The pixel height is converted to rows, rounded up, plus one row. For example, a picture
        // at row 12 that is 500 px tall gives 375 pt / 15 = 25, so the end is 12 + 1 + 25 = 38.
        // With no stored height, the image file's height is used.
        return picture.Height > 0
            ? start + 1 + (int)Math.Ceiling(picture.Height * 0.75 / ScreenRowHeight) // 1ピクセル＝0.75ポイント
            : start + PictureRows(image) + 1;
    }

    /// <summary>文だけが書かれている終端の行（継続ブロックは行そのもの）</summary>
    private static int TextEndRow(IXLWorksheet ws, ScreenInfo screen)
        => screen.Part > 1 ? screen.Row
        : screen.Row + (ws.Cell(screen.Row, 1).GetString().StartsWith("■") ? GroupHeaderRows : 0) + ScreenInfoRows;

    /// <summary>
    /// 「画面時系列」「画面一覧」シートを更新して保存する。ファイルが無ければ作る
    /// </summary>
    public static ScreenTimelineResult? WriteScreenTimeline(string path, ScreenTimelineSource source)
    {
        // This follows the same crop, save, remove and restore sequence as AppendSheet, without
        // adding a data sheet or rebuilding the timeline.
        var crops = ReadCrops(path);
        using var workbook = File.Exists(path) ? new XLWorkbook(path) : new XLWorkbook();
        // The out value names the pictures deleted from the model, so they can also be removed
        // from the saved file.
        var result = UpdateScreenSheets(workbook, source, out var pictures);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        workbook.SaveAs(path);
        RemovePictures(path, pictures);
        RestoreCrops(path, crops);
        return result;
    }

    /// <summary>
    /// 「画面時系列」シートを、画面の記録をもとに更新し、「画面一覧」シートを作り直す。
    /// シートを新しく作るときはすべての画面を書き、既存のシートでは撮り直した画面を前の場所へ書き直す
    /// </summary>
    private static ScreenTimelineResult? UpdateScreenSheets(
        XLWorkbook workbook, ScreenTimelineSource source, out (string SheetName, List<string> Names) removedPictures)
    {
        // startRow is nullable: a value places only the first newly written screen there.
        var (screens, snapshots, imagePath, removed, startRow) = source;
        // 取得番号から「データを取得する前」かどうかを表す文を作る
        var dataText = DataTextFunc(snapshots);
        var problems = new List<string>();
        // Sorting by Number then Part fixes the order in which screens are written and decides
        // which earlier screen counts as "previous" for headers.
        var list = screens
            .OrderBy(s => s.Number)
            .ThenBy(s => s.Part)
            .ToList();

        var timeline = FindSheet(workbook, ScreenTimelineTitle);
        // A titled sheet whose note differs from the current one is treated as an older layout.
        if (timeline != null && timeline.Cell(2, 1).GetString() != ScreenTimelineNote)
        {
            // 旧版で作った画面時系列シートは作り直す
            timeline.Delete();
            timeline = null;
        }
        if (timeline == null)
        {
            // The sheet goes directly after the "時系列" sheet, or at position 1 when that sheet does
            // not exist.
            timeline = workbook.Worksheets.Add(UniqueSheetName(workbook, ScreenTimelineSheetName),
                (FindSheet(workbook, TimelineTitle)?.Position ?? 0) + 1);
            timeline.Style.Font.FontName = "Meiryo UI";
            timeline.Style.Font.FontSize = 10;
            // The default row height must equal ScreenRowHeight, otherwise every computed row
            // count would point to the wrong rows.
            timeline.RowHeight = ScreenRowHeight;
            timeline.Cell(1, 1).Value = ScreenTimelineTitle;
            timeline.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);
            timeline.Cell(2, 1).Value = ScreenTimelineNote;
            timeline.Cell(2, 1).Style.Font.SetFontColor(InfoFont);
            timeline.Column(1).Width = 12;
            timeline.Column(2).Width = 20;
            timeline.Column(3).Width = 50;
            timeline.Column(4).Width = 40;
            // 新しいシートには、すべての画面を書き直す
            list = list.Select(s => s with { Row = 0, EndRow = 0 }).ToList();
            removed = null;
        }
        else
        {
            // 撮影後に大きさを変えた図や、「画面一覧」で直した行に合わせる
            list = RefreshLayout(timeline, ApplyScreenListRows(workbook, list), imagePath);
            // Removed records get rows corrected from the list sheet but no RefreshLayout, so a
            // moved record has EndRow equal to Row.
            if (removed != null) removed = ApplyScreenListRows(workbook, removed);
        }
        // The out parameter is always assigned, even when nothing is deleted, and carries the
        // timeline's sheet name for RemovePictures.
        removedPictures = (timeline.Name, new List<string>());

        // 撮り直す画面の図を消して、その場所を控える（撮り直さない画面は本文を消す）
        var positions = new Dictionary<(int, int), (ScreenInfo Old, IXLCell? TopLeft, int Left, int Top)>();
        var removedList = removed?.ToList() ?? [];
        // Only removed screens are matched, but every screen bounds the row windows and excludes
        // names, so pictures of screens that are kept are never picked.
        var pictures = MatchPictures(timeline, removedList, list.Concat(removedList));
        foreach (var old in removedList.Where(s => s.Row > 0))
        {
            var found = pictures.GetValueOrDefault((old.Number, old.Part));
            // The old picture's top-left cell and pixel offsets are kept, so a retake lands where
            // the user last put it. When no picture is found, these are null and zero.
            var position = (
                Old: old,
                TopLeft: found?.TopLeftCell,
                Left: found?.Left ?? 0,
                Top: found?.Top ?? 0);

            if (found != null)
            {
                // The picture is deleted from the ClosedXML model, and its name is recorded so
                // that RemovePictures also drops the anchor from the saved file.
                timeline.Pictures.Delete(found.Name);
                removedPictures.Names.Add(found.Name);
            }
            // An unplaced entry with the same Number and Part means a retake, so its position is
            // kept. Otherwise the screen is gone and its text rows are cleared, including the
            // header rows when column A starts with "■".
            if (list.Any(s => s.Row == 0 && s.Number == old.Number && s.Part == old.Part))
                positions[(old.Number, old.Part)] = position;
            else
                ClearScreenRows(timeline, old.Row, TextEndRow(timeline, old));
        }

        // The explicit start row is used once: it is cleared after the first new screen, and later
        // screens go below whatever is placed.
        var nextRow = startRow;
        for (var i = 0; i < list.Count; i++)
        {
            var screen = list[i];
            // Screens that are already placed are neither moved nor rewritten.
            if (screen.Row > 0) continue;
            var image = imagePath(screen);
            // The row count comes from the image file's pixel height, or 1 when the file is
            // missing.
            var pictureRows = PictureRows(image);
            if (positions.TryGetValue((screen.Number, screen.Part), out var position))
            {
                // 撮り直した画面は、前に書いた場所へ書き直す
                list[i] = ReplaceScreen(timeline, workbook, screen, position, image, pictureRows, dataText);
                // Overlaps are checked only when the retake grew past its old end row. Otherwise
                // it stays inside its earlier space.
                if (list[i].EndRow > position.Old.EndRow) problems.AddRange(Overlaps(list, list[i]));
            }
            else
            {
                // 新しい画面は、開始行の指定があればそこから、無ければ空いている行から書く。
                // 前の画面と紐づく取得が違うときは見出しを付ける
                var previous = list.Take(i).LastOrDefault(s => s.Part == 1);
                // A header is written before a first part whose snapshot differs from the last
                // first part before it in sorted order, or when no such part exists. For example,
                // screens 1 and 2 on snapshot 3 and screen 3 on snapshot 4 give headers before
                // screens 1 and 3.
                var header = screen.Part == 1 && (previous == null || previous.Sequence != screen.Sequence);
                var start = nextRow ?? AutoStartRow(list, screen, pictureRows);
                nextRow = null;
                // The placed record replaces the list entry, so AutoStartRow and NextScreenRow for
                // later screens see its rows.
                list[i] = WriteScreenBlock(timeline, workbook, screen, start, header, image, pictureRows, dataText);
                problems.AddRange(Overlaps(list, list[i]));
            }
        }

        // The list sheet is rebuilt from the final rows, and ReadScreenListRows reads those rows
        // back on the next refresh.
        WriteScreenList(workbook, timeline, list, dataText);
        // Problems hold only overlap messages. Screens are written even when they overlap.
        return new(list, problems);
    }

    /// <summary>開始行の指定が無い画面の行。続きの画像は、前の画像のすぐ下が空いていればそこから、
    /// 無ければ置いてある画面の下から</summary>
    private static int AutoStartRow(IReadOnlyList<ScreenInfo> list, ScreenInfo screen, int pictureRows)
    {
        // Only a continuation part looks for its previous part, which must already be placed.
        var before = screen.Part > 1
            ? list.FirstOrDefault(s => s.Number == screen.Number && s.Part == screen.Part - 1 && s.Row > 0)
            : null;
        if (before != null)
        {
            // The candidate block spans from the row after the previous part to one row past the
            // picture. For example, EndRow 40 with 20 picture rows gives rows 41 to 63.
            var start = before.EndRow + 1;
            var end = start + 1 + pictureRows + 1; // 見出し・図・次の行まで重なりを見る
            // The candidate is used only if no other placed screen intersects those rows.
            if (list.All(s => s.Row == 0 || s == before || s.Row > end || start > s.EndRow))
                return start;
        }
        // Otherwise the screen goes three rows below the lowest placed end row, or at
        // FirstScreenRow on an empty sheet.
        return NextScreenRow(list);
    }

    /// <summary>新しい画面を、見出し・本文・図の順に書く</summary>
    private static ScreenInfo WriteScreenBlock(
        IXLWorksheet ws, XLWorkbook workbook, ScreenInfo screen, int start, bool needsHeader, string image,
        int pictureRows, Func<int, string> dataText)
    {
        var row = start;
        if (needsHeader)
        {
            // Sequence 0 marks a screen captured before any data was taken, so it gets a fixed
            // header and no link.
            ws.Cell(row, 1).Value = screen.Sequence == 0
                ? "■ データ取得前に撮影した画面"
                : $"■ 取得 {dataText(screen.Sequence)}";
            ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(12);
            // DataLink returns null when there is nothing to link to, and SetLink then leaves the
            // cell as plain bold text.
            SetLink(ws.Cell(row, 1), DataLink(workbook, screen.Sequence));
            // The fill covers columns 1 to 4, the same columns given fixed widths on a new sheet.
            ws.Range(row, 1, row, 4).Style.Fill.SetBackgroundColor(AfterFill);
            row += GroupHeaderRows;
        }

        // The returned row is where the picture goes: the row after the heading for a
        // continuation, or the row after the seven info rows for a first part.
        var titleRow = WriteScreenHeading(ws, workbook, screen, row, dataText);
        AddScreenPicture(ws, screen, image, ws.Cell(titleRow, 1));
        // For example, start 4 with a header puts the heading at 6 and the picture at 14. A 25-row
        // picture gives EndRow 40, so NextScreenRow would then suggest 43.
        return screen with { Row = start, EndRow = titleRow + pictureRows + 1 };
    }

    /// <summary>撮り直した画面を、前に書いた場所へ書き直す（前の図は消してある）</summary>
    private static ScreenInfo ReplaceScreen(
        IXLWorksheet ws, XLWorkbook workbook, ScreenInfo screen, (ScreenInfo Old, IXLCell? TopLeft, int Left, int Top) position,
        string image, int pictureRows, Func<int, string> dataText)
    {
        // The old record's Row includes its header rows, if it had any, and the returned record
        // keeps that Row.
        var recorded = position.Old;
        // 見出しのある場所では、見出しの下から書く
        var start = ws.Cell(recorded.Row, 1).GetString().StartsWith("■")
            ? recorded.Row + GroupHeaderRows
            : recorded.Row;
        // The new heading overwrites the old heading cells in place.
        var row = WriteScreenHeading(ws, workbook, screen, start, dataText);
        // The old picture's cell wins, so a picture the user moved stays there. Without one, the
        // picture goes to the heading's picture row.
        var cell = position.TopLeft ?? ws.Cell(row, 1);
        AddScreenPicture(ws, screen, image, cell, position.Left, position.Top);
        // The end row never shrinks below the old one, so space a larger earlier picture used
        // stays reserved.
        return screen with { Row = recorded.Row, EndRow = Math.Max(recorded.EndRow, cell.Address.RowNumber + pictureRows + 1) };
    }

    /// <summary>画面ごとの文字（撮影日時から操作メモまで）と区分名を書き、図を置く行を返す</summary>
    private static int WriteScreenHeading(
        IXLWorksheet ws, XLWorkbook workbook, ScreenInfo screen, int row, Func<int, string> dataText)
    {
        // A continuation part gets a single grey line, and its picture starts on the next row.
        if (screen.Part > 1)
        {
            // For example, part 2 of screen 5 reads "<PartLabel>（画面05 の続き・2枚目）", followed by the
            // time and, when present, the memo and the label in brackets.
            ws.Cell(row, 1).Value = $"{screen.PartLabel}（画面{screen.Number:00} の続き・{screen.Part}枚目）  "
                                    + screen.TakenAt.ToString("yyyy-MM-dd HH:mm:ss")
                                    + (screen.Memo.Length > 0 ? $"  {screen.Memo}" : "")
                                    + (screen.Label.Length > 0 ? $"  ［{screen.Label}］" : "");
            ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontColor(InfoFont);
            return row + 1;
        }

        // A first part gets the number line and then the seven info rows that ScreenInfoRows
        // counts.
        ws.Cell(row, 1).Value = $"画面{screen.Number:00}";
        ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(12);
        WriteInfo(ws, row + 1, "撮影日時", screen.TakenAt.ToString("yyyy-MM-dd HH:mm:ss"));
        WriteInfo(ws, row + 2, "紐づくデータ", dataText(screen.Sequence));
        // The data link is on the value cell of the 紐づくデータ row, not on its label.
        SetLink(ws.Cell(row + 2, 2), DataLink(workbook, screen.Sequence));
        WriteInfo(ws, row + 3, "ブラウザー", screen.Browser);
        WriteInfo(ws, row + 4, "画面", screen.Title);
        WriteInfo(ws, row + 5, "撮影方法", screen.Note);
        WriteInfo(ws, row + 6, "操作メモ", screen.Memo);
        WriteInfo(ws, row + 7, "区分名", screen.Label);
        // The result is row + 8, the row directly under 区分名.
        return row + 1 + ScreenInfoRows;
    }

    /// <summary>
    /// Places the screen's image at the given cell, shifted by the pixel offsets kept from an
    /// earlier picture, and names it so that MatchPictures can find it later.
    /// </summary>
    private static void AddScreenPicture(IXLWorksheet ws, ScreenInfo screen, string image, IXLCell cell, int left = 0, int top = 0)
    {
        if (File.Exists(image))
        {
            // 図の名前には画像ファイルの名前から拡張子を取ったものを使う（後から図と記録を合わせる目印）
            ws.AddPicture(image, PictureName(screen)).MoveTo(cell, left, top);
            return;
        }
        // When the image file is missing, the picture's cell shows a warning instead. This is the
        // single row PictureRows counts for a missing file.
        cell.Value = $"※ 画像ファイルが見つかりません：{image}";
        cell.Style.Font.SetFontColor(WarningFont);
    }

    /// <summary>シートの中で画面を見分ける名前（Excelの図の名前）</summary>
    private static string PictureName(ScreenInfo screen) => Path.GetFileNameWithoutExtension(screen.FileName);

    /// <summary>1行の高さ（ポイント）から逆算した、画像を貼るのに必要な行数</summary>
    private static int PictureRows(string image)
    {
        // A missing file counts as one row, which is the warning line written in its place.
        if (!File.Exists(image)) return 1;
        // The image file is opened only to read its pixel height, and it is disposed straight
        // away.
        using var picture = System.Drawing.Image.FromFile(image);
        // For example, 1080 px × 0.75 = 810 pt, and 810 / 15 = 54 rows.
        return (int)Math.Ceiling(picture.Height * 0.75 / ScreenRowHeight); // 1ピクセル＝0.75ポイント
    }

    /// <summary>ほかの画面と行が重なっているときの注意</summary>
    private static IEnumerable<string> Overlaps(IReadOnlyList<ScreenInfo> list, ScreenInfo screen)
        => list.Where(s => s.Row > 0
                           && (s.Number != screen.Number || s.Part != screen.Part)
                           && s.Row <= screen.EndRow && screen.Row <= s.EndRow)
            .Select(s => $"{Label(screen)}（{screen.Row}～{screen.EndRow}行目）が {Label(s)}（{s.Row}～{s.EndRow}行目）と重なっています。");

    /// <summary>
    /// First parts are named "画面NN", and continuations use their own PartLabel.
    /// </summary>
    private static string Label(ScreenInfo screen) => screen.Part == 1 ? $"画面{screen.Number:00}" : screen.PartLabel;

    /// <summary>画面の本文の行を消す（書式・コメント・結合も消す）</summary>
    private static void ClearScreenRows(IXLWorksheet ws, int from, int to)
    {
        // At least columns 1 to 4 are cleared, or further if the sheet uses more columns, so that
        // stray text next to the block also goes.
        var columns = Math.Max(4, ws.LastColumnUsed()?.ColumnNumber() ?? 4);
        ws.Range(from, 1, to, columns).Clear(XLClearOptions.All);
    }

    /// <summary>
    /// 消した図を、保存したファイルから取り除く（ほかの図が使っていない画像も消す）
    /// </summary>
    private static void RemovePictures(string path, (string SheetName, List<string> Names) pictures)
    {
        // When nothing was deleted, the saved file is not reopened.
        if (pictures.Names.Count == 0) return;
        using var document = SpreadsheetDocument.Open(path, true);
        var workbookPart = document.WorkbookPart!;
        // The sheet's relationship id is looked up by its name, which UpdateScreenSheets took from
        // the timeline sheet before saving.
        var sheetId = workbookPart.Workbook.Descendants<Sheet>()
            .FirstOrDefault(s => (string?)s.Name == pictures.SheetName)?.Id?.Value;
        // A missing sheet, drawings part or drawing means there is no anchor to remove.
        if (sheetId == null
            || ((WorksheetPart)workbookPart.GetPartById(sheetId)).DrawingsPart is not { } drawingsPart
            || drawingsPart.WorksheetDrawing is not { } drawing) return;

        // The child elements are copied because anchors are removed inside the loop. Each deleted
        // name takes one anchor: the old one comes first, so the new picture of a retake that
        // kept its file name stays.
        foreach (var anchor in drawing.ChildElements.ToList())
        {
            // Anchors holding shapes or charts with no picture element are skipped.
            var picture = anchor.Descendants<DrawingPicture>().FirstOrDefault();
            // List.Remove deletes a single occurrence and reports whether it found one, so each
            // listed name takes at most one anchor.
            if (picture?.NonVisualPictureProperties?.NonVisualDrawingProperties?.Name?.Value is not { } name
                || !pictures.Names.Remove(name)) continue;

            // ほかの図が使っていない画像は消す
            var embed = picture.BlipFill?.Blip?.Embed?.Value;
            // The anchor is removed before the check below, so its own image reference does not
            // keep the image part alive.
            anchor.Remove();
            // The image part is deleted only when no picture left in this drawing still refers to
            // the same relationship id.
            if (embed != null && drawing.Descendants<Blip>().All(b => b.Embed?.Value != embed))
                drawingsPart.DeletePart(embed);
        }
        // The edited drawing XML is written back, and the document is saved when it is disposed.
        drawing.Save();
    }

    /// <summary>
    /// 図のトリミング（切り抜き）を、上書きの前にシートと図の名前ごとに控える
    /// </summary>
    private static Dictionary<(string, string), SourceRectangle> ReadCrops(string path)
    {
        var crops = new Dictionary<(string, string), SourceRectangle>();
        // A file that does not yet exist has no crops to keep.
        if (!File.Exists(path)) return crops;
        // The file is opened read-only because it is only inspected here.
        using var document = SpreadsheetDocument.Open(path, false);
        foreach (var (sheetName, picture) in Pictures(document))
        {
            // Pictures without a source rectangle, meaning they are not cropped, are skipped.
            if (picture.BlipFill?.GetFirstChild<SourceRectangle>() is not { } source) continue;
            if (picture.NonVisualPictureProperties?.NonVisualDrawingProperties?.Name?.Value is not { } name) continue;
            // The node is cloned so that it outlives the document. When two pictures on one sheet
            // share a name, only the first crop is kept.
            crops.TryAdd((sheetName, name), (SourceRectangle)source.CloneNode(true));
        }
        return crops;
    }

    /// <summary>控えたトリミングを、保存し直したファイルの同じシート・同じ名前の図へ戻す</summary>
    private static void RestoreCrops(string path, Dictionary<(string, string), SourceRectangle> crops)
    {
        // With no crops recorded, the file is not reopened.
        if (crops.Count == 0) return;
        using var document = SpreadsheetDocument.Open(path, true);
        foreach (var (sheetName, picture) in Pictures(document))
        {
            if (picture.NonVisualPictureProperties?.NonVisualDrawingProperties?.Name?.Value is not { } name) continue;
            if (!crops.TryGetValue((sheetName, name), out var crop)) continue;
            if (picture.BlipFill is not { } fill) continue;
            // Any source rectangle written by ClosedXML is dropped first, so the picture never
            // ends up with two.
            fill.GetFirstChild<SourceRectangle>()?.Remove();
            // The crop goes directly after the blip to keep the element order inside the blip
            // fill, or first when there is no blip.
            if (fill.Blip is { } blip) fill.InsertAfter((SourceRectangle)crop.CloneNode(true), blip);
            else fill.PrependChild((SourceRectangle)crop.CloneNode(true));
        }
        // 編集した図のXMLを保存する
        foreach (var part in document.WorkbookPart!.WorksheetParts)
            part.DrawingsPart?.WorksheetDrawing?.Save();
    }

    /// <summary>
    /// Lazily yields every picture of every worksheet that has a drawing, together with its sheet
    /// name. The document must stay open while the sequence is enumerated. Each drawing's pictures
    /// are copied into a list so that callers may edit them.
    /// </summary>
    private static IEnumerable<(string SheetName, DrawingPicture Picture)> Pictures(SpreadsheetDocument document)
    {
        var workbookPart = document.WorkbookPart!;
        foreach (var sheet in workbookPart.Workbook.Descendants<Sheet>())
        {
            // Sheet entries without an id or a name are skipped.
            if ((string?)sheet.Id is not { } id || (string?)sheet.Name is not { } sheetName) continue;
            if (workbookPart.GetPartById(id) is not WorksheetPart worksheetPart
                || worksheetPart.DrawingsPart is not { WorksheetDrawing: { } drawing }) continue;
            foreach (var picture in drawing.Descendants<DrawingPicture>().ToList())
                yield return (sheetName, picture);
        }
    }

    /// <summary>「画面一覧」シートを、今ある「画面時系列」シートから作り直す（同じ名前があれば消す）</summary>
    private static void WriteScreenList(
        XLWorkbook workbook, IXLWorksheet timeline, IReadOnlyList<ScreenInfo> screens, Func<int, string> dataText)
    {
        // The old list is found by title, so even a renamed list sheet is replaced rather than
        // duplicated.
        FindSheet(workbook, ScreenListTitle)?.Delete();
        // The list is placed directly after the screen timeline sheet.
        var list = workbook.Worksheets.Add(UniqueSheetName(workbook, ScreenListSheetName), timeline.Position + 1);
        list.Style.Font.FontName = "Meiryo UI";
        list.Style.Font.FontSize = 10;
        list.Cell(1, 1).Value = ScreenListTitle;
        list.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);
        list.Cell(2, 1).Value = "画面の青字のリンクで、画面時系列シートのその画面へ移動できます。";
        list.Cell(2, 1).Style.Font.SetFontColor(InfoFont);

        // Headers sit in row 4 and data starts in row 5, the positions ReadScreenListRows expects.
        var row = 4;
        var headers = new[] { "画面", "撮影日時", "紐づくデータ（取得）", "操作メモ", "区分名", "画面時系列の行" };
        for (var i = 0; i < headers.Length; i++)
            list.Cell(row, i + 1).Value = headers[i];
        list.Range(row, 1, row, headers.Length).Style.Font.SetBold().Fill.SetBackgroundColor(HeaderFill);
        row++;

        // Each screen number gets one row. Its first part supplies the date, data, memo and label.
        foreach (var group in screens.GroupBy(s => s.Number).Select(g => g.OrderBy(s => s.Part).ToList()))
        {
            var first = group[0];
            // For example, a screen with two parts reads "画面03（2枚）", which ReadScreenListRows
            // parses back as 3.
            list.Cell(row, 1).Value = $"画面{first.Number:00}" + (group.Count > 1 ? $"（{group.Count}枚）" : "");
            list.Cell(row, 2).Value = first.TakenAt.ToString("yyyy-MM-dd HH:mm:ss");
            list.Cell(row, 3).Value = dataText(first.Sequence);
            list.Cell(row, 4).Value = first.Memo;
            list.Cell(row, 5).Value = first.Label;
            // 画面時系列シートの行：直すと次に作り直したとき、その行へ画面を置く
            list.Cell(row, 6).Value = string.Join("、", group.Where(p => p.Row > 0).Select(p => $"{p.Row}"));
            SetLink(list.Cell(row, 3), DataLink(workbook, first.Sequence));
            if (first.Row > 0)
                SetLink(list.Cell(row, 1), $"'{timeline.Name}'!A{first.Row}");
            row++;
        }
        // An empty list still gets one row, so that the bordered range below is not just the
        // header.
        if (screens.Count == 0) list.Cell(row++, 1).Value = "（画面なし）";

        // The border runs from the header row to the last written row.
        var table = list.Range(4, 1, row - 1, headers.Length);
        table.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        table.Style.Border.SetInsideBorder(XLBorderStyleValues.Hair);
        list.Column(1).Width = 14;
        list.Column(2).Width = 20;
        list.Column(3).Width = 50;
        list.Column(4).Width = 30;
        list.Column(5).Width = 16;
        list.Column(6).Width = 16;
    }

    /// <summary>取得番号から「データを取得する前」かどうかを表す文を作る</summary>
    private static Func<int, string> DataTextFunc(IReadOnlyList<SnapshotInfo> snapshots)
    {
        // Sequences must be unique, because ToDictionary throws on duplicates.
        var bySequence = snapshots.ToDictionary(s => s.Sequence);
        // An empty list gives 0, which never equals a real sequence here.
        var firstSequence = snapshots.Select(s => s.Sequence).DefaultIfEmpty().Min();
        return sequence =>
        {
            if (sequence == 0) return "なし（データ取得前に撮影）";
            // A sequence missing from the list shows only its number, e.g. "#07".
            if (!bySequence.TryGetValue(sequence, out var s)) return $"#{sequence:00}";
            // A base snapshot and the first snapshot read as "前", all others as "後". For example,
            // label "登録" on sequences 1 and 2 gives "登録前" and "登録後".
            var before = s.Label.Trim() + (s.IsBase || sequence == firstSequence ? "前" : "後");
            return $"#{sequence:00}  {before}  {s.TakenAt:yyyy-MM-dd HH:mm:ss}" + (s.Memo.Length > 0 ? $"  {s.Memo}" : "");
        };
    }

    /// <summary>画面が紐づく取得のデータへ移動できるリンク</summary>
    private static string? DataLink(XLWorkbook workbook, int sequence)
    {
        // A screen captured before any data has nothing to link to.
        if (sequence == 0) return null;
        var label = $"#{sequence:00}";
        // 「時系列」シートにあれば、その取得の最初の行
        if (FindSheet(workbook, TimelineTitle) is { } timeline)
        {
            var lastRow = timeline.LastRowUsed()?.RowNumber() ?? 0;
            // Column B of the timeline holds "#NN" on every data row. The first match is the first
            // row of the first table that contains this snapshot.
            for (var row = 1; row <= lastRow; row++)
                if (timeline.Cell(row, 2).GetString() == label)
                    return $"'{timeline.Name}'!A{row}";
        }
        // 無ければ、その取得の最後のデータシート
        var data = workbook.Worksheets
            .LastOrDefault(w => w.Cell(1, 1).GetString() == "エビデンス " + label);
        // The fallback matches the A1 text AppendSheet writes. The last matching sheet is taken
        // when several exist.
        return data == null ? null : "'" + data.Name + "'!A1";
    }

    /// <summary>
    /// A null address leaves the cell unchanged, so callers can pass DataLink results without
    /// checking them.
    /// </summary>
    private static void SetLink(IXLCell cell, string? address)
    {
        if (address == null) return;
        cell.SetHyperlink(new XLHyperlink(address));
        cell.Style.Font.SetFontColor(LinkFont).Font.SetUnderline();
    }

    /// <summary>
    /// Matches A1 exactly and returns the first such sheet in workbook order, whatever its name.
    /// </summary>
    private static IXLWorksheet? FindSheet(XLWorkbook workbook, string title)
        => workbook.Worksheets.FirstOrDefault(w => w.Cell(1, 1).GetString() == title);

    /// <summary>「時系列」シートを、取得ごとの判定結果から作り直す</summary>
    private static void WriteTimeline(XLWorkbook workbook, IReadOnlyList<Snapshot> history, IReadOnlyList<TargetConfig> targets)
    {
        var sheetName = TimelineSheetName;
        // Only a sheet with this exact name and the timeline title is deleted. Any other sheet
        // using the name is kept, and a numbered name is used instead.
        if (workbook.Worksheets.TryGetWorksheet(sheetName, out var existing))
        {
            if (existing.Cell(1, 1).GetString() == TimelineTitle)
            {
                existing.Delete();
            }
            else
            {
                sheetName = UniqueSheetName(workbook, sheetName);
            }
        }

        // 「時系列」シートは先頭に置く
        var worksheet = workbook.Worksheets.Add(sheetName, 1);
        worksheet.Style.Font.FontName = "Meiryo UI";
        worksheet.Style.Font.FontSize = 10;
        worksheet.Cell(1, 1).Value = TimelineTitle;
        worksheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);
        worksheet.Cell(2, 1).Value = "取得ごとのデータを時系列で並べています。"
            + "赤字は比較元からの変更（行全体が赤は追加）、赤の取り消し線は削除された行、通常の色の行は変化なしです。"
            + "「取得」列のコメント（赤い三角）にマウスを合わせると、取得日時・操作メモ・判定結果（変更・追加・削除・変化なしの件数）を表示します。";
        worksheet.Cell(2, 1).Style.Font.SetFontColor(InfoFont);

        var row = 4;
        // The kind column starts at least as wide as its own header.
        var longestKind = DisplayWidth("区分");
        // This requires unique sequences, because ToDictionary throws on duplicates.
        var historyMap = history.ToDictionary(s => s.Sequence);

        // 設定ファイルに無くなった取得対象も、履歴にあれば出す
        var extraTargets = history.SelectMany(s => s.Tables.Select(t => t.TargetName)).Distinct()
            .Where(n => targets.All(t => t.Name != n))
            .Select(n => new TargetConfig { Name = n, Type = "sql" });

        // Configured targets come first, then names that appear only in history. The latter use a
        // default "sql" type for the comparison.
        foreach (var target in targets.Concat(extraTargets))
        {
            // The newest table for the target sets the column layout for every snapshot's rows.
            var latest = history.Select(s => FindTable(s, target.Name)).LastOrDefault(t => t != null);
            // A target that no snapshot contains gets no section.
            if (latest == null)
            {
                continue;
            }

            // This comparison is used only for the header colours: key and compare column indexes.
            var latestDiff = TableComparer.Compare(null, latest, target);
            worksheet.Cell(row, 1).Value = $"■ {target.Name}";
            worksheet.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(12);
            row++;

            var tableTop = row;
            worksheet.Cell(row, 1).Value = "区分";
            worksheet.Cell(row, 2).Value = "取得";
            for (var i = 0; i < latest.Columns.Count; i++)
            {
                var header = worksheet.Cell(row, FixedColumns + 1 + i);
                header.Value = latest.Columns[i];
                if (latestDiff.KeyColumnIndexes.Contains(i) && latest.KeyIsPrimaryKey)
                {
                    header.Style.Font.SetBold().Font.SetFontColor(KeyHeaderFont);
                }
                else if (latestDiff.CompareColumnIndexes.Contains(i))
                {
                    header.Style.Font.SetBold().Font.SetFontColor(CompareHeaderFont);
                }
                else if (latestDiff.KeyColumnIndexes.Contains(i))
                {
                    header.Style.Font.SetBold(); // 何かの列を「主キー」に指定しているが、主キーではないもの（識別のみ）
                }
            }
            worksheet.Range(row, 1, row, FixedColumns + latest.Columns.Count).Style.Fill.SetBackgroundColor(HeaderFill);
            row++;

            Snapshot? previousSnapshot = null;
            var blockStarts = new List<int>();
            foreach (var snapshot in history)
            {
                // A base snapshot has no previous one. A set BaseSequence picks that snapshot, or
                // null if it is absent. Otherwise the preceding history entry is used, even when
                // it lacks this table.
                var previous = snapshot.IsBase ? null
                    : snapshot.BaseSequence is { } bn ? historyMap.GetValueOrDefault(bn) : previousSnapshot;
                // This is updated before the skip below, so the previous snapshot follows history
                // order, not the rows actually shown.
                previousSnapshot = snapshot;

                var current = FindTable(snapshot, target.Name);
                if (current == null) continue;

                // With no previous table, the rows count as first captures and are shown as "前" on
                // grey.
                var previousTable = previous == null ? null : FindTable(previous, target.Name);
                var diff = TableComparer.Compare(previousTable, current, target);
                var kind = $"{snapshot.Label.Trim()}{(previousTable == null ? "前" : "後")}";
                var rowFill = previousTable == null ? BeforeFill : AfterFill;
                longestKind = Math.Max(longestKind, DisplayWidth(kind));

                // 今回の列が、最新の列のどこに当たるか
                var latestColumnMap = current.Columns
                    .Select(c => latest.Columns.FindIndex(l => string.Equals(l, c, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();

                // The first row of this snapshot's block carries the comment and the block's top
                // border.
                var blockFirst = row;
                foreach (var rowDiff in diff.Rows)
                {
                    worksheet.Cell(row, 1).Value = kind;
                    worksheet.Cell(row, 2).Value = $"#{snapshot.Sequence:00}";
                    // Deleted rows have no After values, so their Before values are shown.
                    var values = rowDiff.After ?? rowDiff.Before!;
                    for (var i = 0; i < values.Length; i++)
                    {
                        // Columns that are not in the latest table are dropped, matching names
                        // ignoring case. For example, current [ID, Name, Old] against latest [id,
                        // name] maps to 0, 1, -1.
                        if (latestColumnMap[i] < 0) continue;
                        var cell = worksheet.Cell(row, FixedColumns + 1 + latestColumnMap[i]);
                        cell.Value = values[i] ?? NullText;
                        if (values[i] == null)
                        {
                            cell.Style.Font.SetFontColor(NullFont);
                        }
                        // ChangedColumns uses the current table's column indexes, so it is checked
                        // against i before mapping.
                        if (rowDiff.Status == RowStatus.Changed && rowDiff.ChangedColumns.Contains(i))
                        {
                            cell.Style.Font.SetBold().Font.SetFontColor(DiffFont);
                        }
                    }
                    // The fill always spans the latest table's width, even when this snapshot has
                    // fewer columns.
                    var fill = worksheet.Range(row, 1, row, FixedColumns + latest.Columns.Count);
                    fill.Style.Fill.SetBackgroundColor(rowFill);
                    if (rowDiff.Status == RowStatus.Added)
                    {
                        fill.Style.Font.SetBold().Font.SetFontColor(DiffFont);
                    }
                    else if (rowDiff.Status == RowStatus.Deleted)
                    {
                        fill.Style.Font.SetFontColor(DiffFont).Font.SetStrikethrough();
                    }
                    row++;
                }

                // A snapshot with no rows still gets one row, so its kind and number stay visible.
                if (row == blockFirst)
                {
                    // 該当行がないときも区分を残す（何を見たか分からなくしない）
                    worksheet.Cell(row, 1).Value = kind;
                    worksheet.Cell(row, 2).Value = $"#{snapshot.Sequence:00}";
                    worksheet.Cell(row, 3).Value = "（データなし）";
                    worksheet.Cell(row, 3).Style.Font.SetFontColor(InfoFont);
                    worksheet.Range(row, 1, row, FixedColumns + latest.Columns.Count)
                        .Style.Fill.SetBackgroundColor(rowFill);
                    row++;
                }

                // 取得日時・操作メモ・判定の件数は「取得」列のコメント（赤い三角）に書く
                blockStarts.Add(blockFirst);
                // The comment is attached to column B of the block's first row, the cell holding
                // "#NN".
                var comment = worksheet.Cell(blockFirst, 2).CreateComment();
                comment.AddText($"#{snapshot.Sequence:00}  {kind}").AddNewLine()
                    .AddText($"取得日時：{snapshot.TakenAt:yyyy-MM-dd HH:mm:ss}").AddNewLine()
                    .AddText("操作メモ：" + (snapshot.Memo.Length > 0 ? snapshot.Memo : "（なし）")).AddNewLine()
                    .AddText("判定：" + TimelineResult(diff, previousTable == null ? null : previous));
                // The width and height are fixed, so the four lines are shown without resizing.
                comment.Style.Size.SetWidth(48).Size.SetHeight(75);
            }

            // The outer border runs from the header row to the last row written for this target.
            ApplyBorder(worksheet, tableTop, row - 1, latest.Columns.Count);

            // 取得ごとの行（段）を罫線で区切る
            foreach (var start in blockStarts)
            {
                worksheet.Range(start, 1, start, FixedColumns + latest.Columns.Count).Style.Border.SetTopBorder(XLBorderStyleValues.Thin);
            }
            // With the +2, one blank row separates each target's table from the next.
            row += 2; // 表と表の間を空ける
        }

        // The column is sized from the widest kind text, capped at MaxColumnWidth.
        worksheet.Column(1).Width = Math.Min(MaxColumnWidth, longestKind + 2);
        worksheet.Column(2).Width = 8;
        var lastColumn = worksheet.LastColumnUsed()?.ColumnNumber() ?? 1;
        for (var i = FixedColumns + 1; i <= lastColumn; i++)
        {
            var column = worksheet.Column(i);
            // Measuring starts at row 4, so the long title and note in rows 1 and 2 do not widen
            // the data columns.
            column.AdjustToContents(4, worksheet.LastRowUsed()?.RowNumber() ?? 4);
            if (column.Width > MaxColumnWidth) column.Width = MaxColumnWidth;
        }
    }

    /// <summary>時系列の行に表示する判定結果</summary>
    private static string TimelineResult(TableDiff diff, Snapshot? baseSnapshot)
    {
        // Without a previous table there is nothing to compare, so only the row count is given.
        if (!diff.HasPrevious)
        {
            return $"比較なし（{diff.Rows.Count}件）";
        }
        // The compared snapshot's number is shown when it is known.
        var vs = baseSnapshot != null ? $"#{baseSnapshot.Sequence:00} と比較" : "比較";
        if (!diff.HasDifference)
        {
            return $"{vs}：変化なし {diff.Rows.Count}件";
        }
        return $"{vs}：変更 {diff.Count(RowStatus.Changed)}件 / 追加 {diff.Count(RowStatus.Added)}件 / "
               + $"削除 {diff.Count(RowStatus.Deleted)}件 / 変化なし {diff.Count(RowStatus.Unchanged)}件";
    }

    /// <summary>
    /// Names are compared with ==, which is ordinal and case-sensitive, and the first match wins.
    /// </summary>
    private static TableSnapshot? FindTable(Snapshot snapshot, string targetName)
        => snapshot.Tables.FirstOrDefault(t => t.TargetName == targetName);

    /// <summary>同じ名前のシートがあったら、末尾に番号を付けて重ならないようにする</summary>
    private static string UniqueSheetName(XLWorkbook workbook, string baseName)
    {
        // For example, when "画面一覧" is taken the next tries are "画面一覧(2)", then "画面一覧(3)".
        var name = baseName;
        var number = 2;
        while (workbook.Worksheets.Contains(name))
        {
            name = $"{baseName}({number})";
            number++;
        }
        return name;
    }

    /// <summary>
    /// The label goes in bold in column A and the value in column B, as on every info row of both
    /// sheet types.
    /// </summary>
    private static void WriteInfo(IXLWorksheet ws, int row, string label, string? value)
    {
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = value;
    }

    /// <summary>
    /// Returns the last row it wrote, not the next free row.
    /// </summary>
    private static int WriteTable(IXLWorksheet ws, int row, TableDiff diff, KindLabels kinds)
    {
        var current = diff.Current;
        ws.Cell(row, 1).Value = $"■ {current.TargetName}";
        ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(12);
        row++;

        // The summary is red when anything differs, and grey otherwise.
        ws.Cell(row, 1).Value = Summary(diff, kinds);
        ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontColor(diff.HasDifference ? DiffFont : InfoFont);
        row++;

        // The table's source is written as plain text in italics, above any warnings.
        ws.Cell(row, 1).Value = current.Source;
        ws.Cell(row, 1).Style.Font.SetFontColor(InfoFont).Font.SetItalic();
        row++;

        // Each warning from the comparison gets its own row above the table.
        foreach (var warning in diff.Warnings)
        {
            ws.Cell(row, 1).Value = $"※ {warning}";
            ws.Cell(row, 1).Style.Font.SetFontColor(WarningFont);
            row++;
        }

        var tableTop = row;
        ws.Cell(row, 1).Value = "区分";
        ws.Cell(row, 2).Value = "判定";
        for (var i = 0; i < current.Columns.Count; i++)
        {
            var header = ws.Cell(row, FixedColumns + 1 + i);
            header.Value = current.Columns[i];
            if (diff.KeyColumnIndexes.Contains(i) && current.KeyIsPrimaryKey)
            {
                header.Style.Font.SetBold().Font.SetFontColor(KeyHeaderFont);
            }
            else if (diff.CompareColumnIndexes.Contains(i))
            {
                header.Style.Font.SetBold().Font.SetFontColor(CompareHeaderFont);
            }
            else if (diff.KeyColumnIndexes.Contains(i))
            {
                header.Style.Font.SetBold(); // 何かの列を「主キー」に指定しているが、主キーではないもの（識別のみ）
            }
        }
        ws.Range(row, 1, row, FixedColumns + current.Columns.Count).Style.Fill.SetBackgroundColor(HeaderFill);
        row++;

        // An empty table gets one placeholder row. The border includes it, and that row is
        // returned.
        if (diff.Rows.Count == 0)
        {
            ws.Cell(row, 1).Value = "（データなし）";
            ws.Cell(row, 1).Style.Font.SetFontColor(InfoFont);
            ApplyBorder(ws, tableTop, row, current.Columns.Count);
            return row;
        }

        foreach (var rowDiff in diff.Rows)
        {
            switch (rowDiff.Status)
            {
                case RowStatus.Initial:
                    // First captures show their After values under the "前" kind, with the initial
                    // status text.
                    WriteDataRow(ws, row++, kinds.Before, kinds.InitialStatus, rowDiff.After!, BeforeFill, rowDiff.ChangedColumns);
                    break;
                // Unchanged rows are printed as a before/after pair, with no highlighting.
                case RowStatus.Unchanged:
                    WriteDataRow(ws, row++, kinds.Before, "", rowDiff.Before!, BeforeFill, rowDiff.ChangedColumns);
                    WriteDataRow(ws, row++, kinds.After, "変化なし", rowDiff.After!, AfterFill, rowDiff.ChangedColumns);
                    break;
                case RowStatus.Changed:
                    WriteDataRow(ws, row++, kinds.Before, "", rowDiff.Before!, BeforeFill, rowDiff.ChangedColumns);
                    // Only the After row of a change highlights changed cells, and its status cell
                    // is made red and bold too.
                    WriteDataRow(ws, row, kinds.After, "変更", rowDiff.After!, AfterFill, rowDiff.ChangedColumns, true);
                    ws.Cell(row++, FixedColumns)
                        .Style.Font.SetBold().Font.SetFontColor(DiffFont);
                    break;
                case RowStatus.Added:
                    // An added row is shown with the After kind and bolded in red across its full
                    // width.
                    WriteDataRow(ws, row, kinds.After, "追加", rowDiff.After!, AfterFill, rowDiff.ChangedColumns);
                    ws.Range(row, 1, row, FixedColumns + current.Columns.Count)
                        .Style.Font.SetBold().Font.SetFontColor(DiffFont);
                    row++;
                    break;
                case RowStatus.Deleted:
                    // A deleted row is struck through in red, and then its kind and status cells
                    // lose the strikethrough and become bold so they stay readable.
                    WriteDataRow(ws, row, kinds.Before, "削除", rowDiff.Before!, BeforeFill, rowDiff.ChangedColumns);
                    ws.Range(row, 1, row, FixedColumns + current.Columns.Count)
                        .Style.Font.SetFontColor(DiffFont).Font.SetStrikethrough();
                    ws.Range(row, 1, row, FixedColumns)
                        .Style.Font.SetStrikethrough(false).Font.SetBold();
                    row++;
                    break;
            }
        }
        // row - 1 is the last data row written, because each case advances row past its own rows.
        ApplyBorder(ws, tableTop, row - 1, current.Columns.Count);
        return row - 1;
    }

    /// <summary>
    /// Null values are written as NullText in grey. Changed cells are highlighted only when the
    /// caller asks for it, which is the After row of a change.
    /// </summary>
    private static void WriteDataRow(IXLWorksheet ws, int row, string kind, string status,
                                     string?[] values, XLColor fill, ISet<int> changed, bool highlightChanges = false)
    {
        ws.Cell(row, 1).Value = kind;
        ws.Cell(row, 2).Value = status;
        for (var i = 0; i < values.Length; i++)
        {
            var cell = ws.Cell(row, FixedColumns + 1 + i);
            cell.Value = values[i] ?? NullText;
            if (values[i] == null)
            {
                cell.Style.Font.SetFontColor(NullFont);
            }
            if (highlightChanges && changed.Contains(i))
            {
                cell.Style.Font.SetBold().Font.SetFontColor(DiffFont);
            }
        }
        // The fill spans the values actually written, plus the two fixed columns.
        ws.Range(row, 1, row, FixedColumns + values.Length).Style.Fill.SetBackgroundColor(fill);
    }

    /// <summary>表の外枠と内側の罫線</summary>
    private static void ApplyBorder(IXLWorksheet ws, int firstRow, int lastRow, int columnCount)
    {
        // Columns run from 1 through the two fixed columns plus the data columns.
        var range = ws.Range(firstRow, 1, lastRow, FixedColumns + columnCount);
        range.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        range.Style.Border.SetInsideBorder(XLBorderStyleValues.Hair);
    }

    private static string Summary(TableDiff diff, KindLabels kinds)
    {
        if (!diff.HasPrevious)
        {
            // A base capture and an ordinary first capture are worded differently, but both report
            // the row count.
            return kinds.IsBase ? $"前として取得 {diff.Rows.Count}件（比較なし）" : $"初回取得 {diff.Rows.Count}件";
        }
        return diff.HasDifference
            ? $"変更 {diff.Count(RowStatus.Changed)}件 / 追加 {diff.Count(RowStatus.Added)}件 / "
              + $"削除 {diff.Count(RowStatus.Deleted)}件 / 変化なし {diff.Count(RowStatus.Unchanged)}件"
            : $"変化なし（{diff.Rows.Count}件）";
    }

    private static void AdjustColumnWidths(IXLWorksheet ws, KindLabels kinds)
    {
        var lastColumn = ws.LastColumnUsed()?.ColumnNumber() ?? 1;
        // Kind texts are the label plus one character, so the After label's width is used, at
        // least 8 and at most MaxColumnWidth.
        ws.Column(1).Width = Math.Min(MaxColumnWidth, Math.Max(8, DisplayWidth(kinds.After) + 2));
        ws.Column(2).Width = 10;

        // 幅の上限を超えて広げない（セルにある文字は列幅に収まらなくてもそのまま表示される）
        for (var i = FixedColumns + 1; i <= lastColumn; i++)
        {
            var column = ws.Column(i);
            // AdjustToContents measures the whole column. Titles and warnings sit in columns 1 and
            // 2, so they do not affect these widths.
            column.AdjustToContents();
            if (column.Width > MaxColumnWidth)
            {
                column.Width = MaxColumnWidth;
            }
        }
    }

    /// <summary>全角文字を2文字分として数えた表示幅</summary>
    private static int DisplayWidth(string text) => text.Sum(ch => ch > 255 ? 2 : 1);

    /// <summary>区分列に表示する前後の名前</summary>
    private sealed record KindLabels(string Before, string After, bool IsBase)
    {
        /// <summary>見出しのメモに書く初回取得時の注意</summary>
        public string InitialNote => IsBase ? "前として取得：新しい基準" : "初回取得";

        /// <summary>判定列に表示する初回取得時の文言</summary>
        public string InitialStatus => IsBase ? "基準" : "初回";
    }
}
