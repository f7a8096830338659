/*
 * Lists the visible, uncloaked, titled top-level windows of chrome and msedge processes, and
 * captures one of them either as its visible area or as a whole page stitched from several
 * screens. For a full-page capture, the code moves the cursor over the page body and scrolls with
 * synthetic wheel input. After each scroll it waits until two grabs in a row have identical row
 * hashes. It then compares each screen with the previous one to find unchanged top and bottom
 * bands and the vertical shift, and keeps only the rows that just came into view. Every grab is
 * drawn from the window with PrintWindow, falls back to copying the screen, and runs with
 * per-monitor-v2 thread DPI so that all rectangles are in physical pixels.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace EvidenceTool.Services;

/// <summary>開いている Chrome / Edge のウィンドウ。</summary>
public sealed record BrowserWindow(nint Handle, string Browser, string Title)
{
    /// <summary>
    /// Formats as the browser label in square brackets followed by the window title.
    /// </summary>
    public override string ToString() => $"[{Browser}] {Title}";
}

/// <summary>撮影方法（ウィンドウ全体／ページ全体）。</summary>
public enum CaptureMode
{
    Window,
    /// <summary>
    /// If no render child window is found, CaptureAsync falls back to the Window result and adds an
    /// explanation to the note.
    /// </summary>
    FullPage,
}

/// <summary>撮った画像と、何を撮ったかの説明。</summary>
public sealed record CaptureImage(Bitmap Image, string Note);

/// <summary>
/// ブラウザのウィンドウを撮る。
///  ・ウィンドウ全体 … 表示されている範囲をそのまま
///  ・ページ全体 … ページ本体を上から下までスクロールしながら撮り、つなぎ合わせる
///
/// 画像は PrintWindow（PW_RENDERFULLCONTENT）でウィンドウそのものから撮り、
/// 失敗したときだけ画面から写す。ページ本体の位置は、ブラウザの描画用の子ウィンドウ
/// （Chrome_RenderWidgetHostHWND）の矩形から求める。
/// 座標はスレッドの DPI モードを Per-Monitor V2 にして物理ピクセルで扱う。
/// </summary>
public static class ScreenCapture
{
    /// <summary>診断用の出力先。</summary>
    public static Action<string>? Trace { get; set; }

    /// <summary>
    /// The full-page loop starts at 1 because the first screen is already taken, so at most this
    /// many bitmaps are ever held in screens.
    /// </summary>
    private const int MaxScreens = 40;
    /// <summary>
    /// With a 150 ms interval, WaitSettledAsync makes one initial grab and then at most 10 more
    /// before giving up and returning the latest one.
    /// </summary>
    private const int SettleTimeoutMs = 1500;
    private const int SettleIntervalMs = 150;
    /// <summary>
    /// ScrollToEndAsync scrolls in batches of this size for at most 200 batches, which is 2000
    /// notches at most.
    /// </summary>
    private const int ScrollBatchNotches = 10;
    /// <summary>1行を何区画の平均色で表すか。</summary>
    private const int SignatureBlocks = 32;
    /// <summary>つなぎ目の一致度。色差の全体平均がこれより大きいときは、つなぎ目ではないと判定する。</summary>
    private const double MaxShiftError = 3;
    // ShowWindow / IsIconic
    private const int SW_RESTORE = 9;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;
    /// <summary>PrintWindow：レンダラの描画結果も含めて撮る。</summary>
    private const uint PW_RENDERFULLCONTENT = 0x00000002;
    // SendInput
    private const uint INPUT_MOUSE = 0;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    /// <summary>
    /// Wheel multiplies notches by this value, so a positive count scrolls the page up and a
    /// negative count scrolls it down.
    /// </summary>
    private const int WHEEL_DELTA = 120;

    /// <summary>開いている Chrome / Edge のトップレベルウィンドウを列挙する。</summary>
    public static List<BrowserWindow> ListWindows(string? browser)
    {
        var result = new List<BrowserWindow>();
        // Caches the name lookup for each process id, including null results, so windows of the
        // same process query it only once per enumeration.
        var processNames = new Dictionary<uint, string?>();
        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd) || IsCloaked(hwnd)) return true; // 非表示・仮想デスクトップの裏側は除く
            var title = GetText(hwnd);
            // Windows with an empty title are skipped.
            if (title.Length == 0) return true;

            GetWindowThreadProcessId(hwnd, out var pid);
            if (!processNames.TryGetValue(pid, out var name))
                processNames[pid] = name = GetProcessName(pid);
            if (name == null || !Browsers.TryGetValue(name, out var label)) return true;
            // A null browser accepts both browsers; otherwise it must match the label ("Edge" or
            // "Chrome") exactly, because this comparison is case-sensitive, unlike the
            // process-name lookup.
            if (browser != null && label != browser) return true;

            result.Add(new BrowserWindow(hwnd, label, title));
            // Returning true keeps EnumWindows going over the remaining windows.
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// 指定したブラウザウィンドウを撮る。
    /// ページ本体が見つからないときは、ウィンドウ全体を撮ってその旨を説明に入れる。
    /// </summary>
    public static async Task<CaptureImage> CaptureAsync(BrowserWindow window, CaptureMode mode)
    {
        // The handle comes from an earlier listing, so the window may have closed since then.
        if (!IsWindow(window.Handle))
            throw new InvalidOperationException("選択したウィンドウが閉じられています。「一覧更新」を押して選び直してください。");

        // A minimized window is restored first, so that its bounds and rendering are those of the
        // normal window.
        if (IsIconic(window.Handle)) ShowWindow(window.Handle, SW_RESTORE);
        SetForegroundWindow(window.Handle);
        await Task.Delay(500); // 前面化の描画反映待ち

        // Taken from the DWM frame bounds without the shadow, so the window image has no
        // transparent border.
        var rect = PerMonitorDpi(() => GetWindowBounds(window.Handle));
        if (mode == CaptureMode.Window)
            return new CaptureImage(Grab(window.Handle, rect), "ウィンドウ全体（表示範囲）");

        // ページ本体の位置は、ブラウザの描画用の子ウィンドウから求める。
        var contentRect = PerMonitorDpi(() => FindContentRect(window.Handle));
        if (contentRect is not { } content)
            return new CaptureImage(Grab(window.Handle, rect),
                "ページの表示領域が見つからないため、ウィンドウ全体（表示範囲）を撮影しました");

        // Converts the monitor DPI into a scale factor, for example 144 DPI gives 1.5; the
        // full-page code uses it to size the notch step and the excluded edge strip.
        var scale = GetDpiForWindow(window.Handle) / 96.0;
        return await CaptureFullPageAsync(window.Handle, rect, content, scale);
    }

    private static async Task<CaptureImage> CaptureFullPageAsync(nint hwnd, Rectangle windowRect, Rectangle content, double scale)
    {
        // タブ〜アドレスバー（ページ本体より上の部分）は、先頭に1回だけ撮っておく。
        using var chrome = Grab(hwnd, Rectangle.FromLTRB(windowRect.Left, windowRect.Top, windowRect.Right, content.Top));

        // ホイールがページ本体に届くよう、カーソルを本体の右端へ移す（終わったら元に戻す）。
        // 右端の帯は撮る範囲から外す。
        var originalCursor = PerMonitorDpi(() => { GetCursorPos(out var p); return p; });
        PerMonitorDpi(() => SetCursorPos(content.Right - 6, content.Top + content.Height / 2));
        // At scale 1.5 the strip is 30 pixels wide; the cursor at Right−6 lies inside it, so the
        // compared and stitched area never includes that column.
        var edgeBand = (int)(20 * scale);
        var area = Rectangle.FromLTRB(content.Left, content.Top, content.Right - edgeBand, content.Bottom);

        var screens = new List<Bitmap>();
        try
        {
            // 先頭まで戻し、戻した量を覚えておく（最後に元の位置へ戻すため）。
            var upNotches = await ScrollToEndAsync(hwnd, area, up: true);
            // 1回の送り量は画面の高さの6割ほど（1ノッチ＝100ピクセル換算）。
            var height = area.Height;
            // Example: a 900-row area at scale 1.5 gives 900×0.6/150 = 3.6, so the step is 3
            // notches; a very short area that gives 0 is raised to 1.
            var stepNotches = Math.Max(1, (int)(height * 0.6 / (100 * scale)));
            // The first screen after returning to the top becomes the start of the stitched page.
            var current = await WaitSettledAsync(hwnd, area);
            screens.Add(current);
            var currentHashes = RowHashes(current);
            // 結合に入れる横切りの断片（画像、切り出し開始行、長さ）。
            var segments = new List<(Bitmap image, int from, int length)>();
            // Set only from the first compared pair and then reused for the final segment, so a
            // footer that changes height later is not picked up.
            int bottomFixed = -1;      // ページ本体の下端の、スクロールしても動かない帯
            int downNotches = 0;

            // 画面が変わらなくなる（ページの下端に届く）か、MaxScreens 画面分撮るまで下へ送る。
            string warning = "";
            for (int i = 1; i < MaxScreens; i++)
            {
                Wheel(-stepNotches);
                downNotches += stepNotches;
                var next = await WaitSettledAsync(hwnd, area);
                var nextHashes = RowHashes(next);
                // If the hashes are unchanged, the scroll had no effect, so the page end is
                // reached; this image is disposed because it is not kept in screens.
                if (nextHashes.SequenceEqual(currentHashes)) { next.Dispose(); break; }
                screens.Add(next);

                // Counts the rows that are identical at the same position at the top and bottom of
                // both screens, such as a sticky header or footer.
                var (bandTop, bandBottom) = FixedBands(currentHashes, nextHashes);
                if (bottomFixed < 0)
                {
                    bottomFixed = bandBottom;
                    // The first segment is the whole first screen except its bottom fixed band,
                    // which is added once at the very end.
                    segments.Add((current, 0, height - bottomFixed));
                }
                // Matches only the rows between the two bands, so fixed headers and footers do not
                // skew the shift.
                var (shift, error) = FindShift(RowSignatures(current), RowSignatures(next), bandTop, bandBottom);
                Trace?.Invoke($"step {i}: top={bandTop} bottom={bandBottom} shift={shift} error={error:F2} height={height}");
                if (shift > 0)
                {
                    // 新しく見えた帯：下端の固定帯のすぐ上の shift 行
                    segments.Add((next, height - bandBottom - shift, shift));
                }
                else
                {
                    // つなぎ目が見つからないときは、固定帯を除いた画面をそのまま続けて貼る。
                    segments.Add((next, bandTop, height - bandBottom - bandTop));
                    // Once set, the warning stays for the rest of the capture even if later steps
                    // find their shift.
                    warning = "（一部、つなぎ目を判定できず画面をそのまま続けて貼っています）";
                }
                current = next;
                currentHashes = nextHashes;
            }
            // segments is empty only when the very first scroll changed nothing, so the single
            // screen is used at full height.
            if (segments.Count == 0)
                segments.Add((current, 0, height)); // ページが1画面で収まっている
            else if (bottomFixed > 0)
                segments.Add((current, height - bottomFixed, bottomFixed));

            // 先頭へ戻してから、呼んだときの位置まで送り直す。
            Wheel(downNotches);
            (await WaitSettledAsync(hwnd, area)).Dispose();
            // upNotches counts only the batches that moved the page, so scrolling back down by it
            // returns close to where the user had the page.
            if (upNotches > 0)
            {
                Wheel(-upNotches);          // 呼んだときの位置に戻す
                (await WaitSettledAsync(hwnd, area)).Dispose();
            }

            // The count reaches MaxScreens only when every iteration added a screen, which means
            // the loop ended without reaching the page bottom.
            var note = screens.Count >= MaxScreens
                ? $"ページ全体（{MaxScreens}画面分で打ち切り）"
                : $"ページ全体（{screens.Count}画面分をスクロールして結合）";
            // Compose runs inside the try, before the finally block disposes the screens that the
            // segments point into; the returned bitmap is a new one.
            return new CaptureImage(Compose(chrome, windowRect, area, segments), note + warning);
        }
        finally
        {
            // Runs even if a grab throws, so the cursor is always restored and every screen bitmap
            // is disposed; chrome is disposed by its using.
            PerMonitorDpi(() => SetCursorPos(originalCursor.X, originalCursor.Y));
            foreach (var image in screens) image.Dispose();
        }
    }

    /// <summary>
    /// 画面が変わらなくなるまでホイールを送り、送った量（ノッチ数）を返す。
    /// </summary>
    private static async Task<int> ScrollToEndAsync(nint hwnd, Rectangle content, bool up)
    {
        // Counts only the batches after which the image changed; the final batch that had no
        // effect is not added.
        var notches = 0;
        using var first = Grab(hwnd, content);
        var previous = RowHashes(first);
        for (int i = 0; i < 200; i++) // ページがとても長いときに打ち切る
        {
            // Up sends positive notches and down sends negative ones, following the sign
            // convention in Wheel.
            Wheel(up ? ScrollBatchNotches : -ScrollBatchNotches);
            using var image = await WaitSettledAsync(hwnd, content);
            var hashes = RowHashes(image);
            if (hashes.SequenceEqual(previous)) break;
            notches += ScrollBatchNotches;
            previous = hashes;
        }
        return notches;
    }

    /// <summary>描画が落ち着く（続けて撮った画像が変わらなくなる）まで待って撮る。待つのは SettleTimeoutMs まで。</summary>
    private static async Task<Bitmap> WaitSettledAsync(nint hwnd, Rectangle rect)
    {
        // The first delay lets the preceding scroll start rendering before the baseline grab is
        // taken.
        await Task.Delay(SettleIntervalMs);
        var image = Grab(hwnd, rect);
        var hashes = RowHashes(image);
        for (var waited = 0; waited < SettleTimeoutMs; waited += SettleIntervalMs)
        {
            await Task.Delay(SettleIntervalMs);
            var next = Grab(hwnd, rect);
            var nextHashes = RowHashes(next);
            // The older grab is disposed as soon as it is replaced, so only the returned bitmap
            // stays alive.
            image.Dispose();
            image = next;
            // Stops when two grabs in a row have identical row hashes; on timeout the latest grab
            // is returned even if it is still changing.
            if (nextHashes.SequenceEqual(hashes)) break;
            hashes = nextHashes;
        }
        return image;
    }

    /// <summary>
    /// 前後の画面で変わらない上端・下端の帯の行数（それぞれ高さの4割まで）。
    /// </summary>
    private static (int top, int bottom) FixedBands(ulong[] previous, ulong[] next)
    {
        // Each band is capped at two fifths of the height, for example 400 of 1000 rows, so at
        // least a fifth of the rows always remain for matching.
        int limit = previous.Length * 2 / 5;
        int top = 0;
        while (top < limit && previous[top] == next[top]) top++;
        int bottom = 0;
        while (bottom < limit && previous[previous.Length - 1 - bottom] == next[next.Length - 1 - bottom]) bottom++;
        return (top, bottom);
    }

    /// <summary>
    /// 次の画面が、前の画面からどれだけ下にずれた場所から始まっているか（行数）。
    /// 上下の帯の間で、行の平均色の差がもっとも小さいずれを返す。
    /// 差の平均が MaxShiftError を超えるときは、つなぎ目ではないとして 0 を返す。
    /// </summary>
    private static (int shift, double error) FindShift(byte[][] previous, byte[][] next, int top, int bottom)
    {
        // Example: 1000 rows with a 100-row top band and a 50-row bottom band leave 850 rows to
        // match.
        var total = previous.Length - top - bottom;
        // For 850 rows the overlap must be at least max(40, 141) = 141 rows, so shifts 1 to 709
        // are tried.
        var minOverlap = Math.Max(40, total / 6); // 重なりがこれより少ないずれは候補にしない
        (int shift, double error) result = (0, double.MaxValue);
        for (int shift = 1; shift <= total - minOverlap; shift++)
        {
            var overlap = total - shift;
            long difference = 0;
            for (int i = 0; i < overlap; i++)
            {
                var nextRow = next[top + i];
                // Aligning next row i with previous row i+shift models content that moved up by
                // shift rows between the screens.
                var previousRow = previous[top + shift + i];
                for (int block = 0; block < nextRow.Length; block++)
                    difference += Math.Abs(nextRow[block] - previousRow[block]);
            }
            // The mean absolute difference per block, from 0 to 255; for example a difference of
            // 9600 over 100 rows × 32 blocks gives 3.0, which is still accepted.
            var error = difference / (double)(overlap * SignatureBlocks);
            // The strict comparison keeps the smallest shift when errors tie.
            if (error < result.error) result = (shift, error);
        }
        // If the range was too short to try any shift, the error stays at double.MaxValue and a
        // shift of 0 is returned.
        return result.error <= MaxShiftError ? result : (0, result.error);
    }

    private static byte[][] RowSignatures(Bitmap image)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var signatures = new byte[image.Height][];
            var rowBytes = new byte[image.Width * 3];
            // Example: a width of 1600 gives 50-pixel blocks; columns past 32 blocks are ignored,
            // and blocks beyond a very narrow image are empty and get a signature of 0.
            var block = Math.Max(1, image.Width / SignatureBlocks);
            for (int y = 0; y < image.Height; y++)
            {
                // Each row is copied on its own because Stride can include padding beyond Width×3
                // bytes.
                Marshal.Copy(data.Scan0 + y * data.Stride, rowBytes, 0, rowBytes.Length);
                var signature = new byte[SignatureBlocks];
                for (int b = 0; b < SignatureBlocks; b++)
                {
                    var x0 = b * block;
                    var x1 = Math.Min(image.Width, x0 + block);
                    // 区画内の RGB 値の平均
                    long t = 0;
                    for (int x = x0; x < x1; x++)
                        t += rowBytes[x * 3] + rowBytes[x * 3 + 1] + rowBytes[x * 3 + 2];
                    // This is the mean of all channel bytes in the block, so it always fits in a
                    // byte; the channel order does not matter for a sum.
                    signature[b] = (byte)(t / Math.Max(1, (x1 - x0) * 3));
                }
                signatures[y] = signature;
            }
            return signatures;
        }
        finally { image.UnlockBits(data); }
    }

    /// <summary>
    /// 先頭にタブ〜アドレスバーの部分を置き、その下に断片を順に並べて1枚の絵にする。
    /// </summary>
    private static Bitmap Compose(Bitmap chrome, Rectangle windowRect, Rectangle content, List<(Bitmap image, int from, int length)> segments)
    {
        var height = chrome.Height + segments.Sum(s => s.length);
        // The result is as wide as the window; the page segments are offset to the content's left
        // edge, and the excluded edge strip stays white from Clear.
        var result = new Bitmap(windowRect.Width, height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(result);
        graphics.Clear(Color.White);
        // タブ・アドレスバーの部分を先頭へ置く。
        graphics.DrawImage(chrome, 0, 0);
        var y = chrome.Height;
        var left = content.Left - windowRect.Left;
        foreach (var (image, from, length) in segments)
        {
            // Copies source rows from through from+length−1 of each segment to the next free row
            // of the result.
            graphics.DrawImage(image,
                new Rectangle(left, y, image.Width, length),
                new Rectangle(0, from, image.Width, length),
                GraphicsUnit.Pixel);
            y += length;
        }
        return result;
    }

    /// <summary>画像の各行のハッシュ（FNV-1a）。</summary>
    private static ulong[] RowHashes(Bitmap image)
    {
        // The hashes are only compared for equality, to detect whether the image has changed
        // between grabs.
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var hashes = new ulong[image.Height];
            var rowBytes = new byte[image.Width * 3];
            for (int y = 0; y < image.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, rowBytes, 0, rowBytes.Length);
                ulong hash = 14695981039346656037; // FNV-1a
                // The 64-bit multiplication wraps around, because the project's arithmetic is
                // unchecked by default.
                foreach (var b in rowBytes) hash = (hash ^ b) * 1099511628211;
                hashes[y] = hash;
            }
            return hashes;
        }
        finally { image.UnlockBits(data); }
    }

    private static Bitmap Grab(nint hwnd, Rectangle rect)
    {
        // Clamped to 1 because a Bitmap needs positive dimensions.
        var image = new Bitmap(Math.Max(1, rect.Width), Math.Max(1, rect.Height), PixelFormat.Format24bppRgb);
        // Runs under per-monitor DPI so that DrawWindow's GetWindowRect uses the same physical
        // coordinates as rect.
        PerMonitorDpi(() =>
        {
            using var graphics = Graphics.FromImage(image);
            if (!DrawWindow(hwnd, graphics, rect))
                graphics.CopyFromScreen(rect.Location, Point.Empty, rect.Size); // 失敗時のみ画面から写す
            return true;
        });
        return image;
    }

    /// <summary>
    /// 画面ではなく、指定したウィンドウそのものを撮り（PW_RENDERFULLCONTENT）、
    /// rect の範囲を target へ描く。撮れなかったときは false。
    /// </summary>
    private static bool DrawWindow(nint hwnd, Graphics target, Rectangle rect)
    {
        // This rectangle includes the shadow, unlike GetWindowBounds, and crop offsets are
        // measured from its origin.
        if (!GetWindowRect(hwnd, out var shadowRect)) return false;
        var windowRect = Rectangle.FromLTRB(shadowRect.Left, shadowRect.Top, shadowRect.Right, shadowRect.Bottom);
        if (windowRect.Width <= 0 || windowRect.Height <= 0) return false;

        using var whole = new Bitmap(windowRect.Width, windowRect.Height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(whole))
        {
            var dc = graphics.GetHdc();
            try
            {
                // Returning from inside the try still releases the HDC before the Graphics is
                // disposed.
                if (!PrintWindow(hwnd, dc, PW_RENDERFULLCONTENT)) return false;
            }
            finally { graphics.ReleaseHdc(dc); }
        }
        // Example: a window at (100,50) and a rect at (110,130) crop from (10,80) of the
        // whole-window image.
        target.DrawImage(whole,
            new Rectangle(0, 0, rect.Width, rect.Height),
            new Rectangle(rect.X - windowRect.X, rect.Y - windowRect.Y, rect.Width, rect.Height),
            GraphicsUnit.Pixel);
        return true;
    }

    /// <summary>影を除いた、窓そのものの矩形。取れなければ GetWindowRect の矩形。</summary>
    private static Rectangle GetWindowBounds(nint hwnd)
    {
        // A nonzero HRESULT means DWM could not report the bounds, so the plain window rectangle
        // is used instead.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var bounds,
                Marshal.SizeOf<RECT>()) != 0)
            GetWindowRect(hwnd, out bounds);
        return Rectangle.FromLTRB(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
    }

    private static Rectangle? FindContentRect(nint hwnd)
    {
        Rectangle? best = null;
        EnumChildWindows(hwnd, (child, _) =>
        {
            // Only the visible render widget windows of Chrome and Edge are considered.
            if (!IsWindowVisible(child) || GetClass(child) != "Chrome_RenderWidgetHostHWND") return true;
            if (!GetWindowRect(child, out var r)) return true;
            var rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            // Children of 50 pixels or less in either dimension are ignored; among the rest, the
            // largest area wins.
            if (rect.Width > 50 && rect.Height > 50 &&
                (best is not { } b || rect.Width * rect.Height > b.Width * b.Height))
                best = rect; // もっとも大きい描画窓をページ本体とする
            return true;
        }, IntPtr.Zero);
        return best;
    }

    private static void Wheel(int notches)
    {
        // Example: −3 notches gives a mouseData of −360, which scrolls the page down.
        var input = new INPUT { type = INPUT_MOUSE, mi = new MOUSEINPUT { mouseData = notches * WHEEL_DELTA, dwFlags = MOUSEEVENTF_WHEEL } };
        SendInput(1, [input], Marshal.SizeOf<INPUT>());
    }

    private static readonly nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    /// <summary>このスレッドのDPIモードを一時的にPer-Monitor V2にして実行する（座標が物理ピクセルになる）。</summary>
    private static T PerMonitorDpi<T>(Func<T> action)
    {
        // The previous context is restored in finally, so an exception in the action cannot leave
        // the thread per-monitor aware.
        var previous = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
        try { return action(); }
        finally { SetThreadDpiAwarenessContext(previous); }
    }

    /// <summary>ウィンドウがクローク中（仮想デスクトップの裏側など）か。</summary>
    private static bool IsCloaked(nint hwnd) =>
        DwmGetWindowAttributeInt(hwnd, DWMWA_CLOAKED, out var cloaked, 4) == 0 && cloaked != 0;

    /// <summary>プロセス名。列挙中にプロセスが終了していたら null。</summary>
    private static string? GetProcessName(uint pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process with that id exists.
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (ArgumentException) { return null; } // 列挙中に閉じた
    }

    /// <summary>
    /// Keys are process names without extension and match case-insensitively; the values are the
    /// labels shown and used for filtering.
    /// </summary>
    private static readonly Dictionary<string, string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["msedge"] = "Edge",
        ["chrome"] = "Chrome",
    };

    private static string GetText(nint hwnd)
    {
        var sb = new StringBuilder(512);
        // The capacity includes the terminating null, so titles longer than 511 characters are
        // truncated.
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    private static string GetClass(nint hwnd)
    {
        var sb = new StringBuilder(256);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    // ---- Win32 ----
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint hwnd, EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, StringBuilder name, int max);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
    /// <summary>ウィンドウが乗っているモニタのDPI。</summary>
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);

    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
    /// <summary>
    /// Binds the same entry point a second time with an int output, for attributes such as the
    /// cloaked flag.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] private static extern int DwmGetWindowAttributeInt(nint hwnd, int attribute, out int value, int size);

    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct POINT { public int X, Y; }

    // SendInput：この用途はマウスホイールだけなので、union は MOUSEINPUT だけで足りる。
    [StructLayout(LayoutKind.Explicit)]
    private struct INPUT { [FieldOffset(0)] public uint type; [FieldOffset(8)] public MOUSEINPUT mi; }
    private struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public nint dwExtraInfo; }
}
