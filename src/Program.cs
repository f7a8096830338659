/*
 * Starts either a console demo, which prints what Demo.Run returns and exits, or the WinForms app
 * opened on a configuration file. The config path comes from the first argument, else the path
 * remembered in last_config.txt beside the executable, else evidence.json there. If that file is
 * missing, it is seeded from an embedded template before the form opens. Small helpers remember
 * the last config path and output directory as one-line UTF-8 files, and their save methods ignore
 * I/O and permission errors.
 */
using System.Text;
using EvidenceTool.Services;

namespace EvidenceTool;

internal static class Program
{
    private static readonly string LastConfigFile =
        Path.Combine(AppContext.BaseDirectory, "last_config.txt");
    private static readonly string LastOutputDirFile =
        Path.Combine(AppContext.BaseDirectory, "last_output_dir.txt");

    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--demo"))
        {
            // The argument right after --demo becomes demoPath, so ["--demo", "x.json"] gives
            // "x.json" and a trailing "--demo" gives null.
            string? demoPath = args.SkipWhile(a => a != "--demo").Skip(1).FirstOrDefault();
            Console.WriteLine(Demo.Run(Path.Combine(AppContext.BaseDirectory, "output-demo"), demoPath));
            return;
        }

        ApplicationConfiguration.Initialize();
        // A remembered path is used only if its file still exists, because LoadLastConfigPath
        // checks for it.
        string? configPath = args.FirstOrDefault()
            ?? LoadLastConfigPath()
            ?? Path.Combine(AppContext.BaseDirectory, "evidence.json");
        // This runs before the form opens, so MainForm gets an existing file whenever the template
        // could be written.
        EnsureConfigTemplate(configPath);
        Application.Run(new MainForm(configPath));
    }

    /// <summary>設定ファイルが無ければ、DLL内蔵の最新版テンプレートを書き出す（future-proof）。</summary>
    private static void EnsureConfigTemplate(string configPath)
    {
        if (File.Exists(configPath))
            return;
        try
        {
            using var stream = typeof(Program).Assembly
                .GetManifestResourceStream("EvidenceTool.evidence.template.json");
            // If the resource is missing, nothing is written and startup goes on without a config
            // file.
            if (stream is null)
                return;
            // The path is resolved to a full path first, so a bare file name still yields a real
            // directory and not an empty one.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configPath))!);
            // CreateNew throws if the file appeared after the Exists check, and the handler below
            // catches that instead of overwriting the file.
            using var file = new FileStream(configPath, FileMode.CreateNew, FileAccess.Write);
            stream.CopyTo(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 書き出せなくても起動は続行
        }
    }

    public static void SaveLastConfigPath(string path)
    {
        try
        {
            // The full path is stored so that a later run from a different working directory
            // resolves the same file.
            File.WriteAllText(LastConfigFile, Path.GetFullPath(path), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string? LoadLastConfigPath()
    {
        if (!File.Exists(LastConfigFile))
            return null;
        string path = File.ReadAllText(LastConfigFile, Encoding.UTF8).Trim();
        return File.Exists(path) ? path : null;
    }

    public static void SaveLastOutputDir(string? path)
    {
        try
        {
            // Passing null forgets the directory by deleting the file.
            if (path is null)
                File.Delete(LastOutputDirFile);
            else
                File.WriteAllText(LastOutputDirFile, Path.GetFullPath(path), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static string? LoadLastOutputDir()
    {
        if (!File.Exists(LastOutputDirFile))
            return null;
        string path = File.ReadAllText(LastOutputDirFile, Encoding.UTF8).Trim();
        // Unlike the config path, this path is not checked for existence; only blank content
        // counts as none.
        return path.Length > 0 ? path : null;
    }
}
