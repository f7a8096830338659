/*
 * Checks that the folder and edit buttons of the form pass the session folder and then the config
 * path to xdg-open, and that the form stays open. A recording script named xdg-open is put first
 * on PATH and appends each argument to a file, which the test polls after each click.
 */
using System.Diagnostics;
using System.Windows.Forms;
using EvidenceTool.Services;

namespace EvidenceTool.Tests;

/// <summary>MainForm as Program shows it, on the X display of the environment (Xvfb in .ci/run).</summary>
[Collection(nameof(Program))]
public sealed class MainFormTests : IDisposable
{
    private readonly Database _database = new();

    public void Dispose() => _database.Dispose();

    /// <summary>
    /// Yields every control under parent, each before its children, so buttons inside panels are
    /// found too.
    /// </summary>
    private static IEnumerable<Control> All(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    [Fact]
    public void FolderAndConfigAreHandedToXdgOpenAndTheFormStays()
    {
        var config = _database.Config("[]");
        // This session's folder is the path the first button is expected to open.
        var session = EvidenceSession.StartNew(config.OutputRoot, "開く");
        // A recording xdg-open first on PATH.
        var bin = Path.Combine(_database.Folder, "bin");
        var opened = Path.Combine(_database.Folder, "opened.txt");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        Process.Start("chmod", $"+x \"{Path.Combine(bin, "xdg-open")}\"").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            using var form = new MainForm(config.ConfigPath);
            form.Show();
            // One click at a time, so the paths are recorded in the order of the clicks.
            foreach (var (text, count) in new[] { ("フォルダを開く", 1), ("編集", 2) })
            {
                All(form).OfType<Button>().Single(b => b.Text == text).PerformClick();
                // Waits at most 50 × 100 ms = 5 s until the file holds count lines, e.g. 2 after
                // the second click.
                for (var i = 0; i < 50 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < count); i++)
                    Thread.Sleep(100);
            }
            Assert.Equal([session.Directory, config.ConfigPath], File.ReadAllLines(opened));
            Assert.True(form.Visible);
        }
        finally
        {
            // Restores PATH even when an assertion fails, so later tests don't run the recording
            // script.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
