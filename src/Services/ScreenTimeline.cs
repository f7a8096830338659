/*
 * Immutable records holding the inputs for a screen timeline and its resulting screens with
 * warning messages.
 */
using EvidenceTool.Models;

namespace EvidenceTool.Services;

/// <summary>
/// ImagePath may return null for a screen; Removed and StartRow default to null when omitted.
/// </summary>
public sealed record ScreenTimelineSource(IReadOnlyList<ScreenInfo> Screens, IReadOnlyList<SnapshotInfo> Snapshots,
    Func<ScreenInfo, string?> ImagePath, IReadOnlyList<ScreenInfo>? Removed = null, int? StartRow = null);

public sealed record ScreenTimelineResult(IReadOnlyList<ScreenInfo> Screens, IReadOnlyList<string> Warnings);
