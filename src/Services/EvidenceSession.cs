/*
 * Keeps one folder per test run under an output root, holding numbered snapshot JSON files and PNG
 * screen captures, each with its own index.json, plus an optional excel_path.txt that points the
 * session at another Excel file. A current.txt at the output root names the active session folder:
 * StartNew and SetCurrent write it, LoadCurrent reads it and ClearCurrent deletes it. Each index
 * update reads the latest index from disk, edits it and rewrites it. When an index is missing, the
 * listings are rebuilt by scanning the files. Retakes move superseded files into a timestamped
 * folder under 取り直し前.
 */
using System.Text;
using System.Text.Json;
using EvidenceTool.Models;

namespace EvidenceTool.Services;

/// <summary>
/// 1回のテスト実施で集めたエビデンス一式（出力先の下の1フォルダー）。
/// </summary>
public sealed class EvidenceSession
{
    /// <summary>
    /// current.txt holds only the folder name, not a full path, and LoadCurrent resolves it against
    /// outputRoot.
    /// </summary>
    private const string CurrentFileName = "current.txt";
    /// <summary>
    /// The Excel path is overridden only when this file exists; deleting it falls back to
    /// DefaultExcelPath.
    /// </summary>
    private const string ExcelPathFileName = "excel_path.txt";

    /// <summary>既定のExcelファイル（セッションフォルダー内の evidence_セッション名.xlsx）</summary>
    public string DefaultExcelPath => Path.Combine(Directory, "evidence_" + Name + ".xlsx");

    public bool IsDefaultExcelPath => !File.Exists(ExcelPathFile);

    /// <summary>
    /// セッション対象のExcelファイル。過去分のExcelへ切り替えたとき用に、既定の場所（セッションフォルダー内の evidence_セッション名.xlsx）
    /// から外すことができる。差し替えた場合、再起動後も最後に指定したファイルを開く。
    /// </summary>
    public string ExcelPath
    {
        get
        {
            if (!IsDefaultExcelPath)
            {
                // Trim drops a trailing newline or spaces. SetExcelPath always stores an absolute
                // path.
                return File.ReadAllText(ExcelPathFile, Encoding.UTF8).Trim();
            }

            return DefaultExcelPath;
        }
    }

    private string ExcelPathFile => Path.Combine(Directory, ExcelPathFileName);

    public string Directory { get; }

    public string Name => Path.GetFileName(Directory);

    /// <summary>フォルダー名から日時の部分を除いたテスト名</summary>
    public string TestName
    {
        get
        {
            // This matches an 8-digit and 6-digit timestamp, an optional underscore and the rest.
            // A folder with no label yields an empty TestName, and a folder with no timestamp
            // prefix yields the whole Name.
            var match = System.Text.RegularExpressions.Regex.Match(Name, @"^\d{8}_\d{6}_?(.*)$");
            return match.Success ? match.Groups[1].Value : Name;
        }
    }

    /// <summary>スナップショット・画面キャプチャーのうち一番新しいもののメモ</summary>
    public string LastMemo =>
        ListSnapshots().Select(s => (s.TakenAt, s.Memo))
            .Concat(ListScreens().Select(s => (s.TakenAt, s.Memo)))
            .DefaultIfEmpty()
            .MaxBy(r => r.TakenAt).Memo ?? "";

    /// <summary>
    /// ListTests counts a folder as a session only if this subfolder exists.
    /// </summary>
    private string SnapshotDirectory => Path.Combine(Directory, "snapshots");

    /// <summary>生成は StartNew / LoadCurrent / ListTests を経由する。
    /// 出力先直下の current.txt に今(アクティブ)のセッションを記録しておく。
    /// </summary>
    private EvidenceSession(string directory)
    {
        // The constructor does no I/O, so the folder may not exist yet.
        Directory = directory;
    }

    public static EvidenceSession StartNew(string outputRoot, string testName)
    {
        // The timestamp has second resolution and a fixed width, so ordinal sorting by Name orders
        // sessions by start time.
        var name = $"{DateTime.Now:yyyyMMdd_HHmmss}";
        // A blank or whitespace-only testName sanitizes to "", so no suffix is added.
        var label = SanitizeFileName(testName);
        if (label.Length > 0)
        {
            name += "_" + label;
        }

        var session = new EvidenceSession(Path.Combine(outputRoot, name));
        // Creating snapshots also creates the session folder and makes it visible to ListTests.
        System.IO.Directory.CreateDirectory(session.SnapshotDirectory);
        File.WriteAllText(Path.Combine(outputRoot, CurrentFileName), name, Encoding.UTF8);
        return session;
    }

    public static EvidenceSession? LoadCurrent(string outputRoot)
    {
        var currentFile = Path.Combine(outputRoot, CurrentFileName);
        if (!File.Exists(currentFile))
        {
            return null;
        }

        // If current.txt names a folder that no longer exists, this returns null instead of
        // recreating the folder.
        var directory = Path.Combine(outputRoot, File.ReadAllText(currentFile, Encoding.UTF8).Trim());
        return System.IO.Directory.Exists(directory) ? new EvidenceSession(directory) : null;
    }

    /// <summary>出力先にあるテスト一覧（snapshotsフォルダーの無いフォルダーは除く）。
    /// 新しいテストほど上に。</summary>
    public static List<EvidenceSession> ListTests(string outputRoot)
    {
        if (!System.IO.Directory.Exists(outputRoot))
        {
            return new List<EvidenceSession>();
        }

        // Sorting is descending and ordinal, so timestamped folders come newest first.
        return System.IO.Directory.GetDirectories(outputRoot)
            .Select(d => new EvidenceSession(d))
            .Where(s => System.IO.Directory.Exists(s.SnapshotDirectory))
            .OrderByDescending(s => s.Name, StringComparer.Ordinal)
            .ToList();
    }

    public static void SetCurrent(string outputRoot, string name)
    {
        // The name is not checked here; LoadCurrent later returns null if the folder is missing.
        File.WriteAllText(Path.Combine(outputRoot, CurrentFileName), name, Encoding.UTF8);
    }

    public static void ClearCurrent(string outputRoot)
    {
        // File.Delete does not throw when the file is absent, so clearing twice is harmless.
        File.Delete(Path.Combine(outputRoot, CurrentFileName));
    }

    /// <summary>過去分のExcelへ切り替える。nullか空なら既定の場所（セッションフォルダー内の evidence_セッション名.xlsx）に戻す</summary>
    public void SetExcelPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            File.Delete(ExcelPathFile);
            return;
        }

        // GetFullPath resolves a relative path against the current working directory at call time.
        File.WriteAllText(ExcelPathFile, Path.GetFullPath(path), Encoding.UTF8);
    }

    /// <summary>
    /// This comes from the numbered files, not the index, and is 0 when there are none.
    /// </summary>
    public int LastSequence =>
        SnapshotFiles().Select(f => f.Sequence).DefaultIfEmpty(0).Max();

    public Snapshot? LoadLatestSnapshot()
    {
        return LastSequence > 0 ? LoadSnapshot(LastSequence) : null;
    }

    public Snapshot? LoadSnapshot(int sequence)
    {
        var path = SnapshotPath(sequence);
        // A missing file gives null, while malformed JSON throws JsonException.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path, Encoding.UTF8), JsonOptions)
            : null;
    }

    public List<Snapshot> LoadAllSnapshots()
    {
        return SnapshotFiles()
            .OrderBy(f => f.Sequence)
            .Select(f => LoadSnapshot(f.Sequence))
            .OfType<Snapshot>()
            .ToList();
    }

    /// <summary>スナップショット本体（全行データ）を開かずに一覧を得る。
    /// 索引(index.json)が無ければ番号付きファイルから組み立てる</summary>
    public List<SnapshotInfo> ListSnapshots()
    {
        // Entries from the index carry memo, label and IsBase. The fallback below has only the
        // sequence and the file's last write time.
        if (File.Exists(IndexPath))
        {
            return JsonSerializer.Deserialize<List<SnapshotInfo>>(File.ReadAllText(IndexPath, Encoding.UTF8), JsonOptions)
                ?? new List<SnapshotInfo>();
        }

        // 索引が無い旧セッションのためのフォールバック
        return SnapshotFiles()
            .OrderBy(f => f.Sequence)
            .Select(f => new SnapshotInfo(f.Sequence, File.GetLastWriteTime(f.Path), "", "", false))
            .ToList();
    }

    public void SaveSnapshot(Snapshot snapshot)
    {
        System.IO.Directory.CreateDirectory(SnapshotDirectory);
        File.WriteAllText(SnapshotPath(snapshot.Sequence), JsonSerializer.Serialize(snapshot, JsonOptions), Encoding.UTF8);
        // The file is written before the index is read. For a session without an index, the
        // fallback list therefore already contains this snapshot with empty metadata, which the
        // next two lines replace. Older files stay listed with empty memos.
        var index = ListSnapshots();
        index.RemoveAll(i => i.Sequence == snapshot.Sequence);
        index.Add(new SnapshotInfo(snapshot.Sequence, snapshot.TakenAt, snapshot.Memo, snapshot.Label, snapshot.IsBase));
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(index.OrderBy(i => i.Sequence), JsonOptions), Encoding.UTF8);
    }

    // ---- 取り直し ---------------------------------------------------

    /// <summary>指定の番号より後のスナップショット・画面キャプチャーを「取り直し前」フォルダーへ退避し、
    /// 索引からも外す。Excelは触らない。</summary>
    public void DiscardAfter(int sequence)
    {
        // For sequence 3 the folder ends in _#04以降, because the number is padded to two digits.
        var destination = Path.Combine(Directory, "取り直し前", $"{DateTime.Now:yyyyMMdd_HHmmss}_#{sequence + 1:00}以降");

        // ToList fixes the file set before any moves. Destination folders are created only when
        // something is moved.
        foreach (var file in SnapshotFiles().Where(f => f.Sequence > sequence).ToList())
        {
            System.IO.Directory.CreateDirectory(Path.Combine(destination, "snapshots"));
            File.Move(file.Path, Path.Combine(destination, "snapshots", Path.GetFileName(file.Path)));
        }

        var index = ListSnapshots().Where(i => i.Sequence <= sequence);
        // index.json is rewritten even when nothing was moved.
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(index, JsonOptions), Encoding.UTF8);

        // The list also contains unindexed PNGs. Kept ones among them are written into the screen
        // index below.
        var screens = ListScreens();
        foreach (var screen in screens.Where(s => s.Sequence > sequence))
        {
            System.IO.Directory.CreateDirectory(Path.Combine(destination, "screens"));
            if (File.Exists(ScreenPath(screen)))
            {
                File.Move(ScreenPath(screen), Path.Combine(destination, "screens", screen.FileName));
            }
        }

        // With no known screens, the screens folder may not exist, so writing its index is
        // skipped.
        if (screens.Count > 0)
        {
            File.WriteAllText(ScreenIndexPath, JsonSerializer.Serialize(screens.Where(s => s.Sequence <= sequence), JsonOptions), Encoding.UTF8);
        }
    }

    // ---- キャプチャー保管 -----------------------------------------

    /// <summary>登録済みの画面キャプチャーの番号 + 1（手で番号を指定しない取り込みに使う）</summary>
    public int NextScreenNumber =>
        ListScreens().Select(s => s.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>取り込み日時が一番新しいキャプチャー</summary>
    public ScreenInfo? LatestScreen => ListScreens().MaxBy(s => s.TakenAt);

    /// <summary>画面キャプチャーを番号付きPNGで保存する。replacedは取り直しで置き換えられたキャプチャー（元ファイルは「取り直し前」に退避する）</summary>
    public string SaveScreen(Bitmap image, ScreenInfo info, IReadOnlyCollection<ScreenInfo>? replaced = null)
    {
        replaced ??= Array.Empty<ScreenInfo>();
        System.IO.Directory.CreateDirectory(ScreenDirectory);
        var path = ScreenPath(info);
        // Saving overwrites any existing file with the same FileName.
        image.Save(path, System.Drawing.Imaging.ImageFormat.Png);

        var index = ListScreens();
        // This drops the entry at the same Number/Part and every replaced entry; the new info is
        // then added once.
        index.RemoveAll(s => (s.Number == info.Number && s.Part == info.Part)
            || replaced.Any(r => r.Number == s.Number && r.Part == s.Part));
        index.Add(info);
        File.WriteAllText(ScreenIndexPath, JsonSerializer.Serialize(index.OrderBy(s => s.Number).ThenBy(s => s.Part), JsonOptions), Encoding.UTF8);

        if (replaced.Count > 0)
        {
            // A single replaced part beyond the first uses its PartLabel. Otherwise the label is
            // 画面 plus a two-digit number, e.g. Number 7 gives 画面07.
            var batchLabel = replaced.Count == 1 && replaced.First().Part > 1
                ? replaced.First().PartLabel
                : $"画面{info.Number:00}";
            var backupDirectory = Path.Combine(Directory, "取り直し前", $"{DateTime.Now:yyyyMMdd_HHmmss}_{batchLabel}", "screens");
            // A replaced entry with the same FileName was already overwritten at save, so it is
            // not moved.
            foreach (var old in replaced.Where(r => r.FileName != info.FileName && File.Exists(ScreenPath(r))))
            {
                System.IO.Directory.CreateDirectory(backupDirectory);
                File.Move(ScreenPath(old), Path.Combine(backupDirectory, old.FileName));
            }
        }

        return path;
    }

    public string ScreenPath(ScreenInfo info) => Path.Combine(ScreenDirectory, info.FileName);

    /// <summary>キャプチャーの配置（行範囲）を索引に書き戻す</summary>
    public void SaveScreenLayout(IReadOnlyList<ScreenInfo> screens)
    {
        // 索引は読み直した最新のものを基にし、ファイル名が一致するキャプチャーの行範囲だけを更新する
        var rows = screens.ToDictionary(s => (s.Number, s.Part));
        // Entries on disk without a match keep their rows. Screens passed in but absent from the
        // index are not added.
        var latest = ListScreens().Select(s => rows.TryGetValue((s.Number, s.Part), out var current) && current.FileName == s.FileName
            ? s with { Row = current.Row, EndRow = current.EndRow }
            : s);
        // The order is not re-sorted here because ListScreens sorts on every read.
        File.WriteAllText(ScreenIndexPath, JsonSerializer.Serialize(latest, JsonOptions), Encoding.UTF8);
    }

    /// <summary>取り込み済みのキャプチャー一覧。索引に無い「画面NN(-M).png」は、ファイルの最終更新日時を
    /// 取り込み日時とし、その時点までの最新のスナップショット番号を補って一覧に加える</summary>
    public List<ScreenInfo> ListScreens()
    {
        var list = File.Exists(ScreenIndexPath)
            ? JsonSerializer.Deserialize<List<ScreenInfo>>(File.ReadAllText(ScreenIndexPath, Encoding.UTF8), JsonOptions) ?? new List<ScreenInfo>()
            : new List<ScreenInfo>();
        if (System.IO.Directory.Exists(ScreenDirectory))
        {
            // Snapshots are read once and used to link each unindexed capture to a sequence.
            var snapshots = ListSnapshots();
            foreach (var path in System.IO.Directory.EnumerateFiles(ScreenDirectory, "画面*.png"))
            {
                var file = Path.GetFileName(path);
                var match = System.Text.RegularExpressions.Regex.Match(file, @"^画面(\d+)(?:-(\d+))?");
                // Files already in the index, or whose names lack the 画面 number pattern, are
                // skipped.
                if (list.Any(s => s.FileName == file) || !match.Success)
                {
                    continue;
                }

                var takenAt = File.GetLastWriteTime(path);
                // This takes the highest sequence taken at or before the file's write time. With
                // snapshots 1 at 10:00 and 2 at 10:05, a file written at 10:03 gets 1. If no
                // snapshot is that early, it gets 0.
                var relatedSequence = snapshots.Where(s => s.TakenAt <= takenAt)
                    .Select(s => s.Sequence).DefaultIfEmpty(0).Max();
                // ファイル名の「-M」は分割したキャプチャーの番号（無ければ1）
                var part = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 1;
                // Row and EndRow are 0, meaning not yet placed.
                list.Add(new ScreenInfo(int.Parse(match.Groups[1].Value), takenAt, relatedSequence, file, "", "", "", "", part, 0, 0, ""));
            }
        }

        return list.OrderBy(s => s.Number).ThenBy(s => s.Part).ToList();
    }

    private string ScreenDirectory => Path.Combine(Directory, "screens");
    private string ScreenIndexPath => Path.Combine(ScreenDirectory, "index.json");

    /// <summary>
    /// Sequence 5 becomes 05.json and 123 becomes 123.json. SnapshotFiles parses the names back
    /// with int.TryParse.
    /// </summary>
    private string SnapshotPath(int sequence) => Path.Combine(SnapshotDirectory, $"{sequence:00}.json");
    private string IndexPath => Path.Combine(SnapshotDirectory, "index.json");

    /// <summary>01.json / 02.json のような番号付きファイル名のみを対象にする（index.json は除外）</summary>
    private IEnumerable<(int Sequence, string Path)> SnapshotFiles()
    {
        // The iterator is lazy, so the existence check runs at enumeration time, not at the call.
        if (!System.IO.Directory.Exists(SnapshotDirectory))
        {
            yield break;
        }

        foreach (var path in System.IO.Directory.EnumerateFiles(SnapshotDirectory, "*.json"))
        {
            // index.json and other non-numeric names fail to parse and are skipped.
            if (int.TryParse(Path.GetFileNameWithoutExtension(path), out var n))
            {
                yield return (n, path);
            }
        }
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // The name is trimmed, then each character invalid in a file name becomes an underscore.
        return new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// All snapshot and screen reads and writes share these options, so the files stay indented and
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        // 日本語をUnicodeエスケープせずにそのまま書き出す
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
