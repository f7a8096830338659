/*
 * Defines the saved record of one data capture (sequence number, time, optional base sequence,
 * memo, label, config path and per-table results). It also defines two records for list display:
 * one summarizing a capture and one describing a screenshot, each with a ToString that builds a
 * one-line list entry.
 */
using System.Text.Json.Serialization;

namespace EvidenceTool.Models;

/// <summary>
/// 1回分のデータ取得結果（保存単位）。
/// </summary>
public sealed class Snapshot
{
    /// <summary>取得番号 1, 2, 3, ...</summary>
    public int Sequence { get; set; }

    /// <summary>取得した日時。</summary>
    public DateTime TakenAt { get; set; }

    /// <summary>比較元の取得番号。なければ <c>null</c>。</summary>
    public int? BaseSequence { get; set; }

    /// <summary>比較元か。</summary>
    public bool IsBase { get; set; }

    public string Memo { get; set; } = "";

    public string Label { get; set; } = "";

    /// <summary>この取得に使った設定ファイルのパス（なければ空）。</summary>
    public string ConfigPath { get; set; } = "";

    public List<TableSnapshot> Tables { get; set; } = [];
}

/// <summary>一覧に出す1回分の取得（スナップショット一覧の1 行）。</summary>
public sealed record SnapshotInfo(int Sequence, DateTime TakenAt, string Memo, string Label = "", bool IsBase = false)
{
    /// <summary>
    /// Sequence is padded to two digits and the time shown as HH:mm:ss. The base marker and memo
    /// are appended only when set. For example, Sequence 3 at 14:05:09 with IsBase true and Memo
    /// "x" gives "#03  14:05:09  ［前］  x".
    /// </summary>
    public override string ToString() => $"#{Sequence:00}  {TakenAt:HH:mm:ss}{(IsBase ? "  ［前］" : "")}{(Memo.Length > 0 ? "  " + Memo : "")}";
}

/// <summary>1枚分の画面のスクリーンショット。</summary>
public sealed record ScreenInfo(
    int Number, DateTime TakenAt, int Sequence, string FileName,
    string Browser = "", string Title = "", string Note = "", string Memo = "", int Part = 1,
    int Row = 0, int EndRow = 0, string Label = "")
{
    /// <summary>画面番号と分割番号の表示（「画面01-1」）。</summary>
    [JsonIgnore]
    public string PartLabel => $"画面{Number:00}-{Part}";

    /// <summary>画面の連番と分割番号から作る保存ファイル名。</summary>
    public static string MakeFileName(int number, int part, DateTime takenAt) =>
        part != 1 ? $"画面{number:00}-{part}_{takenAt:HHmmss}.png" : $"画面{number:00}_{takenAt:HHmmss}.png";

    /// <summary>
    /// A Sequence of zero or less shows "取得前" instead of a "#NN" reference, and the memo is
    /// appended only when non-empty.
    /// </summary>
    public override string ToString() => $"画面{Number:00}  {TakenAt:HH:mm:ss}  → {(Sequence > 0 ? $"#{Sequence:00}" : "取得前")}{(Memo.Length > 0 ? "  " + Memo : "")}";
}
