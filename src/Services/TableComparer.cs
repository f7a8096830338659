/*
 * Compares two table snapshots and classifies each row as initial, unchanged, changed, added or
 * deleted. Compare resolves key and compare column names to positions in the current snapshot and
 * realigns previous rows to the current column order by name. It then matches rows through key
 * strings built by WithKeys, and returns a TableDiff holding the rows, the column sets used and
 * warnings.
 */
using EvidenceTool.Config;
using EvidenceTool.Models;

namespace EvidenceTool.Services;

/// <summary>行の判定（初回・変化なし・変更・追加・削除）。</summary>
public enum RowStatus
{
    Initial,
    Unchanged,
    Changed,
    Added,
    Deleted,
}

/// <summary>1行分の比較結果（比較元・比較先・変化した項目）。</summary>
public sealed record RowDiff(RowStatus Status, string[]? Before, string[]? After, ISet<int> ChangedColumns);

/// <summary>1テーブル分の比較結果。</summary>
public sealed class TableDiff
{
    /// <summary>比較先のスナップショット。</summary>
    public required TableSnapshot Current { get; init; }

    /// <summary>比較元があるか。無い場合は <c>false</c>。</summary>
    public required bool HasPrevious { get; init; }

    /// <summary>キー項目の列。</summary>
    public required ISet<int> KeyColumnIndexes { get; init; }

    /// <summary>比較する項目の列（設定の「比較する項目」／未指定ならキー以外の項目）。</summary>
    public required ISet<int> CompareColumnIndexes { get; init; }

    /// <summary>
    /// Rows follow the current snapshot's order, with deleted rows appended after them.
    /// </summary>
    public List<RowDiff> Rows { get; } = [];

    /// <summary>比較時に気づいたこと（キーを自動判別したなど）。</summary>
    public List<string> Warnings { get; } = [];

    public int Count(RowStatus status) => Rows.Count(r => r.Status == status);

    /// <summary>差分が 1 行でもあるか。</summary>
    public bool HasDifference => Rows.Any(r => r.Status is RowStatus.Changed or RowStatus.Added or RowStatus.Deleted);
}

/// <summary>
/// 2つのスナップショットを比較する。
/// 行はキー項目で突き合わせる。行の突き合わせには項目の値をつなげた文字列を使う。
/// </summary>
public static class TableComparer
{
    /// <summary>
    /// Sep joins key column values into one row key. NullMark stands in for a null value so it
    /// differs from an empty string. DupSep precedes the occurrence number of a repeated key.
    /// </summary>
    private const string Sep = "\u001F";
    private const string DupSep = "\u001E";
    private const string NullMark = "\0NULL";

    /// <summary>変化した項目が無い行に使う空の集合。</summary>
    private static readonly ISet<int> NoChanges = new HashSet<int>();

    public static TableDiff Compare(TableSnapshot? previous, TableSnapshot current, TargetConfig target)
    {
        var columnIndex = IndexByName(current.Columns);
        var warnings = new List<string>();
        var keyIndexes = ResolveIndexes(current.KeyColumns, columnIndex, "キー項目", warnings);
        var compareIndexes = target.CompareColumns.Count > 0
            ? ResolveIndexes(target.CompareColumns, columnIndex, "比較項目", warnings)
            : Enumerable.Range(0, current.Columns.Count).Where(i => !keyIndexes.Contains(i)).ToHashSet();

        var rowKeyIndexes = keyIndexes;
        var positionalChanges = false;
        if (keyIndexes.Count == 0)
        {
            // キー項目が無いと行を突き合わせられないため、行の中身全体をキーにする。
            var all = Enumerable.Range(0, current.Columns.Count).ToHashSet();
            if (target.CompareColumns.Count == 0)
            {
                // With no keys and no configured compare columns, nothing is compared, so every
                // column becomes part of the match key below.
                compareIndexes = [];
            }
            rowKeyIndexes = all.Where(i => !compareIndexes.Contains(i)).ToHashSet();
            if (rowKeyIndexes.Count == 0)
            {
                // Compare columns covering every column would leave no key, so the whole row
                // becomes the key and comparison is dropped.
                rowKeyIndexes = all;
                compareIndexes = [];
            }
            positionalChanges = compareIndexes.Count == 0; // 項目全体をキーにしたとき、中身の変わった行は変更と表示する
            warnings.Add(positionalChanges
                ? "キー項目が無いため、行の中身全体で突き合わせています（同じ行は「変化なし」、異なる行は順に組にして「変更」、余った行は「追加」または「削除」）。"
                : "キー項目が無いため、比較項目以外の全項目で行を突き合わせています。");
        }
        else if (current.KeyAutoDetected)
        {
            warnings.Add($"キー項目を SQL の結果から自動判別しました: {string.Join(", ", current.KeyColumns)}");
        }

        var diff = new TableDiff
        {
            Current = current,
            HasPrevious = previous != null,
            KeyColumnIndexes = keyIndexes,
            CompareColumnIndexes = compareIndexes,
        };
        diff.Warnings.AddRange(warnings);

        // With no previous snapshot, every current row is reported as Initial and no SQL or column
        // layout checks run.
        if (previous == null)
        {
            foreach (var row in current.Rows)
            {
                diff.Rows.Add(new RowDiff(RowStatus.Initial, null, row, NoChanges));
            }
            return diff;
        }

        // Whitespace is collapsed first, so differences only in spacing or line breaks raise no
        // warning.
        if (NormalizeSql(previous.Source) != NormalizeSql(current.Source))
        {
            diff.Warnings.Add($"比較元と取得条件（SQL）が異なります。比較元：{NormalizeSql(previous.Source)}");
        }
        // Both order and names are checked, ignoring case, so merely reordered columns also warn
        // even though matching by name still works.
        if (!previous.Columns.SequenceEqual(current.Columns, StringComparer.OrdinalIgnoreCase))
        {
            diff.Warnings.Add("比較元と項目構成が異なります（項目名で対応付けて比較しています）。");
        }

        var columnMap = BuildColumnMap(previous.Columns, current.Columns); // 比較先の項目位置 → 比較元の項目位置
        // Each previous row is rebuilt in current column order. A column absent from the previous
        // snapshot becomes null, which then differs from any non-null current value.
        var previousRows = previous.Rows
            .Select(r => columnMap.Select(i => i < 0 ? null : r[i]).ToArray())
            .ToList();

        // 行は「キー項目の組」で突き合わせる。同じ組が 2 行以上あるときは順に区別する。
        var previousByKey = new Dictionary<string, string[]?>();
        var previousKeys = new List<string>();
        // Because WithKeys numbers repeated keys, the n-th previous row with a given key pairs
        // with the n-th current row with that key.
        foreach (var (key, row) in WithKeys(previousRows!, rowKeyIndexes))
        {
            previousByKey[key] = row;
            previousKeys.Add(key);
        }

        var matched = new HashSet<string>(); // 比較元にも比較先にもあった行の組
        foreach (var (key, after) in WithKeys(current.Rows, rowKeyIndexes))
        {
            if (!previousByKey.TryGetValue(key, out var before))
            {
                diff.Rows.Add(new RowDiff(RowStatus.Added, null, after, NoChanges));
                continue;
            }
            matched.Add(key);
            // Only compare columns are checked. A matched row with no differing compare column is
            // Unchanged.
            var changed = compareIndexes.Where(i => before![i] != after[i]).ToHashSet();
            diff.Rows.Add(new RowDiff(changed.Count > 0 ? RowStatus.Changed : RowStatus.Unchanged, before, after, changed));
        }

        var unmatchedBefore = new Queue<string[]?>(previousKeys.Where(k => !matched.Contains(k)).Select(k => previousByKey[k]));
        if (positionalChanges)
        {
            // Each Added row, in row order, is paired with the next unmatched previous row and
            // becomes Changed, recording every differing column. For example, previous rows A, B,
            // D and current rows A, C give A Unchanged, C Changed against B, and D Deleted.
            for (var i = 0; i < diff.Rows.Count && unmatchedBefore.Count > 0; i++)
            {
                var row = diff.Rows[i];
                if (row.Status != RowStatus.Added)
                {
                    continue;
                }
                var before = unmatchedBefore.Dequeue()!;
                var changed = Enumerable.Range(0, row.After!.Length).Where(c => before[c] != row.After[c]).ToHashSet();
                diff.Rows[i] = new RowDiff(RowStatus.Changed, before, row.After, changed);
            }
        }
        foreach (var row in unmatchedBefore)
        {
            diff.Rows.Add(new RowDiff(RowStatus.Deleted, row, null, NoChanges));
        }

        return diff;
    }

    /// <summary>項目名のリストを列位置にして返す（見つからないものは警告に加える）。</summary>
    private static HashSet<int> ResolveIndexes(IEnumerable<string> names, Dictionary<string, int> columnIndex, string label,
                                               List<string> warnings)
    {
        var indexes = new HashSet<int>();
        foreach (var name in names)
        {
            if (columnIndex.TryGetValue(name, out var i))
            {
                indexes.Add(i);
            }
            else
            {
                warnings.Add($"{label} '{name}' が取得結果に存在しません。");
            }
        }
        return indexes;
    }

    /// <summary>各行に「キー項目の組」の文字列を付ける。同じ組が複数あるときは 2 行目以降に通し番号を付けて区別する。</summary>
    private static IEnumerable<(string Key, string[] Row)> WithKeys(IEnumerable<string[]> rows, ISet<int> keyIndexes)
    {
        var occurrences = new Dictionary<string, int>();
        var rowNumber = 0;
        foreach (var row in rows)
        {
            // Key values are joined in ascending column order. With no key columns, the row's
            // position is the key.
            var key = keyIndexes.Count > 0
                ? string.Join(Sep, keyIndexes.Order().Select(i => row[i] ?? NullMark))
                : $"#{rowNumber}";
            rowNumber++;
            // This counts occurrences per key. The first keeps the plain key, the second becomes
            // key, DupSep, "2", and so on.
            var n = occurrences[key] = occurrences.GetValueOrDefault(key) + 1;
            yield return (n == 1 ? key : $"{key}{DupSep}{n}", row);
        }
    }

    /// <summary>比較先の各項目について、比較元で対応する項目の位置（なければ -1）。</summary>
    private static int[] BuildColumnMap(List<string> fromColumns, List<string> toColumns)
    {
        var fromIndex = IndexByName(fromColumns);
        return toColumns.Select(c => fromIndex.GetValueOrDefault(c, -1)).ToArray();
    }

    /// <summary>SQL の整形（連続する空白を 1 つにして前後の空白を削る）。取得条件の見比べに使う。</summary>
    private static string NormalizeSql(string sql) => string.Join(' ', sql.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static Dictionary<string, int> IndexByName(List<string> columns)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < columns.Count; i++)
        {
            // TryAdd keeps the first position when names repeat (ignoring case), so later
            // duplicates cannot be reached by name.
            map.TryAdd(columns[i], i);
        }
        return map;
    }
}
