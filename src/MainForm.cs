/*
 * Captures a browser window chosen on the form, saves the image into the current test session and
 * rebuilds the workbook's screen timeline sheet. RefreshWindowList fills the window list from the
 * selected browser filter. CaptureScreenAsync first settles a screen number, part and data-capture
 * sequence for one of three cases: continuing the latest screen, retaking an existing screen, or
 * adding a new one. It then checks that the workbook is writable and validates an optional start
 * row. Only after those checks does it capture, call SaveScreen and write the timeline, then store
 * the resulting layout back into the session.
 */
using EvidenceTool.Models;
using EvidenceTool.Services;

namespace EvidenceTool;

public sealed partial class MainForm : Form
{
    /// <summary>選んだブラウザーで開いている画面の一覧を作り直す（選んでいた画面は選んだまま）。</summary>
    private void RefreshWindowList()
    {
        // The handle is read before the list is cleared so the same window stays selected after
        // the rebuild, even though the items are fresh objects.
        var selected = (_windowBox.SelectedItem as BrowserWindow)?.Handle;
        var browser = _browserBox.SelectedItem as string;
        // The all-browsers entry is passed as a null filter.
        var windows = ScreenCapture.ListWindows(browser == AllBrowsersText ? null : browser);
        _windowBox.BeginUpdate();
        _windowBox.Items.Clear();
        foreach (var item in windows)
            _windowBox.Items.Add(item);
        var index = windows.FindIndex(w => w.Handle == selected);
        // Keeps the previous window if it is still listed, otherwise selects the first one, or
        // nothing (-1) when the list is empty.
        _windowBox.SelectedIndex = index >= 0 ? index : windows.Count > 0 ? 0 : -1;
        _windowBox.EndUpdate();
    }

    /// <summary>選んだ画面を撮影して保存し、Excel の画面時系列シートに出力する。</summary>
    private async Task CaptureScreenAsync(bool continuation)
    {
        int number;
        int part;
        if (_config == null)
            return;
        if (_windowBox.SelectedItem is not BrowserWindow window)
        {
            Log("撮影する画面を選んでください（一覧に無い場合はブラウザーを開いてから「一覧更新」）。");
            return;
        }
        if (_session == null)
            StartNewSession();
        var session = _session!;
        // Any selection other than the window-mode text, including none, falls back to full-page
        // capture.
        var mode = _modeBox.SelectedItem as string == WindowModeText ? CaptureMode.Window : CaptureMode.FullPage;
        var memo = _memoBox.Text.Trim();
        var label = _labelBox.Text.Trim();
        // A continuation ignores the retake selection, so it always adds a part and never replaces
        // anything.
        var choice = continuation ? null : _retakeScreenBox.SelectedItem as RetakeChoice;
        // Empty unless retaking; the same list goes to SaveScreen and to the timeline source so
        // the replaced images drop out of the sheet.
        var replaced = choice?.Parts ?? [];
        int sequence;
        if (continuation)
        {
            // 縦長ページは 1 枚に入らないため、同じ画面を上から順に撮影して下に連ねます
            var latest = session.LatestScreen;
            if (latest == null)
            {
                Log("続きを保存する画面がありません。1枚目は「画面を保存」で撮影してください。");
                return;
            }
            number = latest.Number;
            // The next part is the highest existing part plus one, e.g. parts 1 and 2 give 3. The
            // sequence is taken from the latest screen, so every part stays on that screen's data
            // capture.
            part = session.ListScreens().Where(s => s.Number == number).Max(s => s.Part) + 1;
            sequence = latest.Sequence;
        }
        else if (choice != null)
        {
            // 撮り直す画面は、元の画像と同じ取得に紐づけたまま差し替える
            number = choice.First.Number;
            // Retaking a whole split group restarts it at part 1, while retaking a single part
            // keeps that part's number.
            part = choice.IsSinglePart ? choice.First.Part : 1;
            sequence = choice.First.Sequence;
            var screenLabel = choice.IsSinglePart
                ? $"{choice.Label}（画面{number:00} の {part}枚目）"
                : choice.Parts.Count > 1 ? $"画面{number:00}（分割 {choice.Parts.Count}枚）" : $"画面{number:00}";
            // Sequence 0 means the screen was taken before any data capture.
            var when = sequence > 0 ? $"取得 #{sequence:00}" : "データ取得前";
            var extra = !choice.IsSinglePart && choice.Parts.Count > 1
                ? $"{choice.Parts.Count}枚とも差し替え前の画像になり、今回撮影した画像が1枚目になります。2枚目以降は「続きを保存」で追加してください。\n"
                : "";
            var confirm = screenLabel + " を撮り直して差し替えます（"
                + when
                + " に紐づいたまま）。\n" + extra
                + "差し替え前の画像は Excel の画面時系列シートから消え、"
                + "テストフォルダの「取り直し前」フォルダに移して残します。\n\nよろしいですか？";
            if (MessageBox.Show(this, confirm, Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
        }
        else
        {
            number = session.NextScreenNumber;
            // A new screen is tied to the most recent data capture; with none yet this is 0.
            sequence = session.LastSequence;
            part = 1;
        }
        var screenName = part != 1 ? $"画面{number:00}-{part}" : $"画面{number:00}";
        // This check runs before capturing, so a workbook that is open elsewhere stops the run
        // before an image is saved.
        if (IsLocked(session.ExcelPath))
        {
            MessageBox.Show(this, "Excel ファイルを開いている場合は閉じてから、もう一度押してください。",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        int? startRow = null;
        var startRowText = _screenRowBox.Text.Trim();
        // A typed start row only applies to new screens and continuations; a retake keeps the
        // replaced screen's position.
        if (startRowText.Length > 0 && choice == null)
        {
            // Non-numeric input and rows below ExcelWriter.FirstScreenRow are rejected without
            // capturing.
            if (!int.TryParse(startRowText, out var specified) || specified < ExcelWriter.FirstScreenRow)
            {
                Log("開始行は 4 以上の行番号を入れてください（空欄なら続きの行から保存します）。");
                return;
            }
            var current = session.ListScreens();
            // Rows are re-read from the workbook so the overlap check sees images that were moved
            // by hand.
            var refreshed = ExcelWriter.RefreshScreenLayout(
                session.ExcelPath, current, session.ScreenPath);

            // 指定した行が既存の画像の範囲に重なるときは確認する
            var covering = ExcelWriter.ScreenAtRow(refreshed, specified);
            if (covering != null)
            {
                var explain = $"{specified} 行目は、画面時系列シートの "
                    + (covering.Part == 1 ? $"画面{covering.Number:00}" : covering.PartLabel)
                    + $"（{covering.Row}～{covering.EndRow}行目）の範囲です。重ねて保存しますか？";
                if (MessageBox.Show(this, explain, Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            startRow = specified;
        }
        // Both buttons stay disabled while capturing; the finally block re-enables the save
        // button, and UpdateState then recomputes whether continuing is allowed.
        _screenButton.Enabled = false;
        _continueButton.Enabled = false;
        _screenButton.Text = "撮影中...";
        Log($"画面を撮影中... {window}");
        try
        {
            var takenAt = DateTime.Now;
            CaptureImage shot;
            try
            {
                shot = await ScreenCapture.CaptureAsync(window, mode);
            }
            finally
            {
                // 撮影でブラウザーが手前に出るため、撮影後はこのツールを手前に戻す
                Activate();
            }
            // The bitmap is disposed once it has been saved and the timeline has been written.
            using (shot.Image)
            {
                var info = new ScreenInfo(number, takenAt, sequence, ScreenInfo.MakeFileName(number, part, takenAt), window.Browser, window.Title, shot.Note, memo, part, 0, 0, label);
                var imagePath = session.SaveScreen(shot.Image, info, replaced);
                var addKind = choice != null ? "取り直しました" : continuation
                    ? $"画面{number:00} の続き（{part}枚目）として保存しました"
                    : "保存しました";
                Log($"{screenName} を{addKind}: {shot.Note}（{shot.Image.Width}×{shot.Image.Height}）"
                    + (sequence > 0 ? $" → 取得 #{sequence:00} に紐づけ" : " → データ取得前"));
                if (choice != null)
                    Log($"    差し替え前の画像 {replaced.Count}枚を"
                        + "「取り直し前」フォルダに移しました。"
                        + (!choice.IsSinglePart && replaced.Count > 1
                            ? "2枚目以降は「続きを保存」で追加してください。" : ""));
                try
                {
                    var timelineSource = new ScreenTimelineSource(
                        session.ListScreens(), session.ListSnapshots(),
                        session.ScreenPath, replaced, startRow);
                    // The workbook is written off the UI thread.
                    var timeline = await Task.Run(() => ExcelWriter.WriteScreenTimeline(
                        session.ExcelPath, timelineSource));
                    // Storing the rows that were written keeps the next-row hint and later overlap
                    // checks in step with the sheet.
                    session.SaveScreenLayout(timeline.Screens);
                    var located = timeline.Screens.First(s =>
                        s.Number == number && s.Part == part);
                    Log($"    Excel の「画面時系列」シートの {located.Row}～{located.EndRow} 行目に{screenName} を{(choice != null ? "差し替え" : "追加し")}ました。");
                    foreach (var warning in timeline.Warnings)
                        Log("    ※ " + warning);
                    // The start row is cleared only after a successful write, so after a failure
                    // the typed row stays for the next attempt.
                    _screenRowBox.Clear();
                }
                catch (IOException ex)
                {
                    // The image is already in the session, so the next timeline write, which is
                    // built from ListScreens, includes it.
                    Log("Excel の保存に失敗しました（画像は保存済み）: " + ex.Message);
                    MessageBox.Show(this,
                        "Excel ファイルを保存できませんでした。\n"
                        + "Excel で開いている場合は閉じてください。\n"
                        + $"（画像は {imagePath} に保存済みです。次に「画面を保存」した際に、この画面も画面時系列シートに出力されます）",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            Log("画面の撮影に失敗しました: " + ex.Message);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _screenButton.Enabled = true;
            UpdateState();
        }
    }

    /// <summary>
    /// Each line is prefixed with the current time of day.
    /// </summary>
    private void Log(string message)
        => _logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");

    /// <summary>ファイルが他のアプリ（Excel など）に開かれていて書き込めないか。</summary>
    private static bool IsLocked(string path)
    {
        // A missing file counts as unlocked, because it will be created on write.
        if (!File.Exists(path))
            return false;
        try
        {
            // An exclusive read-write open fails with IOException when another process holds the
            // file open.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    private void OpenPath(string? path)
    {
        // Path.Exists accepts folders as well as files, so the open-folder button goes through the
        // same check.
        if (path == null || !Path.Exists(path))
        {
            Log("まだ出力されていません。");
            return;
        }
        ShellOpen(path);
    }

    /// <summary>ファイルやフォルダを関連付けられたアプリで開く。</summary>
    private static void ShellOpen(string path)
        // Mono 6.8 hands no path to xdg-open for UseShellExecute and throws, so on Unix xdg-open is
        // started directly.
        => System.Diagnostics.Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new System.Diagnostics.ProcessStartInfo("xdg-open", $"\"{path}\"") { UseShellExecute = false }
            : new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
}
