/*
 * Covers the config template embedded in the assembly, starting, resuming and listing test
 * sessions under an output root, and changing a session's workbook path and the remembered last
 * output folder. It joins the collection named after Program, so xUnit does not run it in parallel
 * with other tests in that collection. This matters because the Program calls write settings files
 * in the application's base folder.
 */
using EvidenceTool.Config;
using EvidenceTool.Services;

namespace EvidenceTool.Tests;

/// <summary>Start (the config template), tests (sessions) and the output folder and workbook.</summary>
[Collection(nameof(Program))]
public sealed class SessionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "evidence-sessions-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TheEmbeddedTemplateLoadsAsAConfigWithItsOutputBesideIt()
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, "evidence.json");
        // The resource name must match the embedded template exactly, or the stream is null and
        // the copy fails.
        using (var template = typeof(EvidenceConfig).Assembly.GetManifestResourceStream("EvidenceTool.evidence.template.json"))
        using (var file = File.Create(path))
            template!.CopyTo(file);

        var config = EvidenceConfig.Load(path);

        Assert.Equal(path, config.ConfigPath);
        // The template's output folder resolves beside the copied config file.
        Assert.Equal(Path.Combine(_root, "output"), config.OutputRoot);
        Assert.Equal(("localhost", 3306), (config.Db.Host, config.Db.Port));
        Assert.Equal([TargetKind.Table, TargetKind.Sql], config.Targets.Select(t => t.Kind));
    }

    [Fact]
    public void SessionsAreStartedResumedListedAndCleared()
    {
        // An empty test name stays empty. The folder created next is not a session and must not
        // appear in the list.
        var older = EvidenceSession.StartNew(_root, "");
        Directory.CreateDirectory(Path.Combine(_root, "not-a-test"));
        // Waits over a second so the two sessions differ in start time; ListTests returns the
        // newest first.
        Thread.Sleep(1100);
        var current = EvidenceSession.StartNew(_root, " 受注/登録 ");

        // Surrounding spaces are trimmed and the slash becomes an underscore, so the name fits in
        // a folder name.
        Assert.Equal("受注_登録", current.TestName);
        Assert.Equal("", older.TestName);
        Assert.Equal(current.Directory, EvidenceSession.LoadCurrent(_root)!.Directory);
        Assert.Equal([current.Name, older.Name], EvidenceSession.ListTests(_root).Select(s => s.Name));

        // SetCurrent picks a session by its folder name, and ClearCurrent leaves no current
        // session at all.
        EvidenceSession.SetCurrent(_root, older.Name);
        Assert.Equal(older.Directory, EvidenceSession.LoadCurrent(_root)!.Directory);
        EvidenceSession.ClearCurrent(_root);
        Assert.Null(EvidenceSession.LoadCurrent(_root));
    }

    [Fact]
    public void TheWorkbookAndOutputFolderCanBeChangedAndReset()
    {
        var session = EvidenceSession.StartNew(_root, "出力先");
        var other = Path.Combine(_root, "other.xlsx");

        session.SetExcelPath(other);
        Assert.False(session.IsDefaultExcelPath);
        Assert.Equal(other, EvidenceSession.LoadCurrent(_root)!.ExcelPath);
        // Passing null restores the default workbook path.
        session.SetExcelPath(null);
        Assert.Equal(session.DefaultExcelPath, session.ExcelPath);

        Program.SaveLastOutputDir(_root);
        Assert.Equal(_root, Program.LoadLastOutputDir());
        Program.SaveLastOutputDir(null);
        Assert.Null(Program.LoadLastOutputDir());

        // Where the files cannot be written (a folder stands in their place), nothing is saved.
        var blocked = new[] { "last_config.txt", "last_output_dir.txt" }.Select(n => Path.Combine(AppContext.BaseDirectory, n)).ToList();
        // Folders carrying the settings files' names make writing them fail, and the calls must
        // still return without throwing.
        blocked.ForEach(b => Directory.CreateDirectory(b));
        try
        {
            Program.SaveLastConfigPath(other);
            Program.SaveLastOutputDir(_root);
            Program.SaveLastOutputDir(null);
        }
        finally
        {
            blocked.ForEach(Directory.Delete);
        }
    }
}
