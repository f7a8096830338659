/*
 * Takes one capture: it reads every target, compares it with an earlier snapshot, appends a sheet
 * to the session workbook and stores the new snapshot. The base is an explicit sequence or the
 * latest stored snapshot. Stored snapshots numbered after the base are discarded, so capturing
 * from an older base rewinds the timeline. Screens at or after the new sequence are left out of
 * the timeline handed to ExcelWriter. The workbook is written before the session discards
 * snapshots, saves the screen layout and saves the new snapshot, so a failing write leaves the
 * stored snapshots untouched.
 */
using EvidenceTool.Config;
using EvidenceTool.Models;

namespace EvidenceTool.Services;

/// <summary>1回分の取得（記録＋Excel追記）の結果。</summary>
public sealed record CaptureResult(
    Snapshot Snapshot,
    Snapshot? Previous,
    IReadOnlyList<TableDiff> Diffs,
    IReadOnlyList<string> RemovedTargets,
    string ExcelPath,
    IReadOnlyList<int> DiscardedSequences,
    int DiscardedScreens);

public static class EvidenceService
{
    public static async Task<CaptureResult> CaptureAsync(
        EvidenceConfig config, EvidenceSession session, string? memo,
        int? baseSequence = null, string label = "", bool asBase = false,
        CancellationToken ct = default)
    {
        var fetcher = new DataFetcher(config.Db);
        // Capture expects tables in the same order as config.Targets, which is the order
        // FetchAllAsync returns.
        var tables = await fetcher.FetchAllAsync(config.Targets, ct);
        return Capture(config, session, memo, tables, baseSequence, label, asBase);
    }

    public static CaptureResult Capture(EvidenceConfig config, EvidenceSession session,
        string? memo, IReadOnlyList<TableSnapshot> tables,
        int? baseSequence = null, string label = "", bool asBase = false)
    {
        // An explicit base must exist or an exception is thrown. Without one, the latest snapshot
        // is used, which is null on the first capture.
        Snapshot? previous = baseSequence is int b
            ? session.LoadSnapshot(b) ?? throw new InvalidOperationException($"比較元 #{b:00} の取得データが見つかりません。")
            : session.LoadLatestSnapshot();

        var prior = session.LoadAllSnapshots();
        // With snapshots 1 to 5 and base 3, snapshots 4 and 5 are discarded and the new snapshot
        // becomes 4. With no base, nothing is discarded.
        var discarded = previous is null
            ? new List<Snapshot>()
            : prior.Where(s => s.Sequence > previous.Sequence).ToList();
        // asBase still numbers from the base and discards later snapshots, but it compares against
        // nothing. Every Compare call then gets a null old table, and BaseSequence stays null.
        Snapshot? compareTo = asBase ? null : previous;
        var snapshot = new Snapshot
        {
            Sequence = (previous?.Sequence ?? 0) + 1,
            TakenAt = DateTime.Now,
            Memo = memo,
            Label = label.Trim(),
            ConfigPath = config.ConfigPath,
            BaseSequence = compareTo?.Sequence,
            IsBase = asBase,
            Tables = tables.ToList(),
        };

        var diffs = new List<TableDiff>();
        for (int i = 0; i < config.Targets.Count; i++)
        {
            var target = config.Targets[i];
            var old = compareTo?.Tables.FirstOrDefault(t => t.TargetName == target.Name);
            // tables[i] is paired with Targets[i] by position, while the old table is matched by
            // target name.
            var diff = TableComparer.Compare(old, tables[i], target);
            // The warning goes first, and only when a base exists but has no table with this
            // target's name.
            if (compareTo is not null && old is null)
                diff.Warnings.Insert(0,
                    "比較元にこの取得対象が無いため、初回として出力しています（設定ファイルで追加・名前変更された取得対象）。");
            diffs.Add(diff);
        }

        // These are names present in the base that are no longer configured; the list is empty
        // when there is no base.
        var removed = compareTo?.Tables
            .Select(t => t.TargetName)
            .Where(name => config.Targets.All(t => t.Name != name))
            .ToList() ?? new List<string>();

        // For example, stored [1,2,3,4,5] with base 3 gives the timeline [1,2,3,4-new].
        var effective = prior.Except(discarded).Append(snapshot).ToList();
        var screens = session.ListScreens();
        // When the new sequence is 4, screens 1 to 3 are kept and screens 4 and later are dropped.
        var keptScreens = screens.Where(s => s.Sequence < snapshot.Sequence).ToList();
        // A rebuilt screen source is passed only when snapshots were discarded and screens exist;
        // otherwise null is passed.
        var screenSource = discarded.Count > 0 && screens.Count > 0
            ? new ScreenTimelineSource(keptScreens, effective.Select(s =>
                new SnapshotInfo(s.Sequence, s.TakenAt, s.Memo, s.Label, s.IsBase)).ToList(),
                session.ScreenPath, screens.Except(keptScreens).ToList())
            : null;

        var result = ExcelWriter.AppendSheet(session.ExcelPath, snapshot, compareTo,
            diffs, removed, effective, config.Targets, discarded, screenSource);
        // previous is non-null here because discarded is only non-empty when a base was found.
        if (discarded.Count > 0)
            session.DiscardAfter(previous!.Sequence);
        if (result is not null)
            session.SaveScreenLayout(result.Screens);

        session.SaveSnapshot(snapshot);
        // DiscardedScreens counts the screens that were not kept; for example, 5 screens with 3
        // kept gives 2.
        return new CaptureResult(snapshot, compareTo, diffs, removed, session.ExcelPath,
            discarded.Select(s => s.Sequence).ToList(), screens.Count - keptScreens.Count);
    }
}
