using System.Diagnostics;
using System.Drawing.Imaging;
using EvidenceTool.Services;

namespace EvidenceTool.Tests;

/// <summary>
/// ScreenCapture against the stand-in browser (stubs/build/chrome) on the X display of the
/// environment (Xvfb in .ci/run). In the collection of MainFormTests, so the form never covers the
/// browser on the shared screen while it is copied.
/// </summary>
[Collection(nameof(Program))]
public sealed class ScreenCaptureTests : IDisposable
{
    private const int PageWidth = 500;
    private const int PageHeight = 1300;
    private const int StripHeight = 60;

    private readonly string _title = "ページ " + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly string _page = Path.GetTempFileName();
    private readonly Bitmap _image = new(PageWidth, PageHeight, PixelFormat.Format24bppRgb);
    private readonly Process _browser;

    public ScreenCaptureTests()
    {
        // Every row differs from its neighbours, as on a real page, so a scroll is always visible.
        var random = new Random(7);
        using (var file = new FileStream(_page, FileMode.Create))
        {
            var header = System.Text.Encoding.ASCII.GetBytes($"P6 {PageWidth} {PageHeight} 255\n");
            file.Write(header, 0, header.Length);
            for (var y = 0; y < PageHeight; y++)
                for (var x = 0; x < PageWidth; x++)
                {
                    var color = x % 25 == 0 ? Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)) : _image.GetPixel(x - 1, y);
                    _image.SetPixel(x, y, color);
                    file.Write([color.R, color.G, color.B], 0, 3);
                }
        }
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        _browser = Process.Start(Path.Combine(stubs, "stubs", "build", "chrome"), $"\"{_title}\" \"{_page}\"");
    }

    public void Dispose()
    {
        _browser.Kill();
        _browser.Dispose();
        _image.Dispose();
        File.Delete(_page);
    }

    private BrowserWindow WaitForWindow()
    {
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
            if (ScreenCapture.ListWindows(null).FirstOrDefault(w => w.Title == _title) is { } window)
                return window;
        throw new TimeoutException("the stand-in browser did not open");
    }

    [Fact]
    public void ListWindows_ShowsChromeWindowsAndFiltersByBrowser()
    {
        var window = WaitForWindow();

        Assert.Equal($"[Chrome] {_title}", window.ToString());
        Assert.Contains(ScreenCapture.ListWindows("Chrome"), w => w.Handle == window.Handle);
        Assert.DoesNotContain(ScreenCapture.ListWindows("Edge"), w => w.Handle == window.Handle);
    }

    [Fact]
    public async Task CaptureAsync_TakesTheWindowOrTheWholeScrolledPage()
    {
        var window = WaitForWindow();

        var shot = await ScreenCapture.CaptureAsync(window, CaptureMode.Window);
        using (shot.Image)
            Assert.Equal(new Size(PageWidth, StripHeight + 400), shot.Image.Size);

        var page = await ScreenCapture.CaptureAsync(window, CaptureMode.FullPage);
        using (page.Image)
        {
            Assert.StartsWith("ページ全体", page.Note);
            Assert.Equal(new Size(PageWidth, StripHeight + PageHeight), page.Image.Size);
            // The page part equals the page image, but for the band at the right edge that the
            // capture leaves out.
            for (var y = 0; y < PageHeight; y += 7)
                for (var x = 0; x < PageWidth - 40; x += 13)
                    Assert.Equal(_image.GetPixel(x, y).ToArgb(), page.Image.GetPixel(x, StripHeight + y).ToArgb());
        }
    }
}
