using System.Text;
using EvidenceTool.Config;
using MySqlConnector;

namespace EvidenceTool.Tests;

/// <summary>
/// The MariaDB database that .ci/run creates on this machine (evidence_test, user evidence), and
/// a config file pointing at it in a folder of the test's own.
/// </summary>
internal sealed class Database : IDisposable
{
    public const string Name = "evidence_test";

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "evidence-db-" + Guid.NewGuid().ToString("N"));

    public static void Execute(params string[] statements)
    {
        using var connection = new MySqlConnection(
            $"Server=localhost;Port=3306;User ID=evidence;Password=evidence;Database={Name}");
        connection.Open();
        foreach (var sql in statements)
            new MySqlCommand(sql, connection).ExecuteNonQuery();
    }

    /// <summary>Writes evidence.json with the given targets (a JSON array) and loads it as the form does.</summary>
    public EvidenceConfig Config(string targets)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, "evidence.json");
        File.WriteAllText(path, $$"""
            {
              "db": { "host": "localhost", "port": 3306, "user": "evidence", "password": "evidence", "database": "{{Name}}" },
              "outputDir": "out",
              "targets": {{targets}}
            }
            """, Encoding.UTF8);
        return EvidenceConfig.Load(path);
    }

    public void Dispose()
    {
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
    }
}
