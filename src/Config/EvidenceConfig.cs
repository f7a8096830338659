/*
 * Holds the tool's settings read from a JSON file: the database connection, the output folder and
 * the list of targets to fetch. Load deserializes the whole file with case-insensitive names and
 * then records the file's full path. OutputRoot uses that path to resolve a relative OutputDir
 * against the config file's own folder. Each target's Type string is read through Kind, where only
 * "sql", in any case, selects an SQL target and everything else is treated as a table.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvidenceTool.Config;

/// <summary>
/// 設定ファイル（evidence.json）の内容：接続先・出力先・取得対象。
/// </summary>
public sealed class EvidenceConfig
{
    /// <summary>
    /// Starts filled with the defaults below, so a file that leaves out the db section still gives
    /// a usable connection setting.
    /// </summary>
    public DbConfig Db { get; set; } = new();

    /// <summary>出力先フォルダ。相対パスは設定ファイルのフォルダから見る。</summary>
    public string OutputDir { get; set; } = "output";

    public List<TargetConfig> Targets { get; set; } = [];

    /// <summary>読み込んだ設定ファイルのフルパス（ファイルから読んでいなければ空）。</summary>
    [JsonIgnore]
    public string ConfigPath { get; private set; } = "";

    /// <summary>outputDir を設定ファイルのフォルダを基準にしたフルパス。</summary>
    [JsonIgnore]
    public string OutputRoot => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ConfigPath) ?? "", OutputDir));

    public static EvidenceConfig Load(string path)
    {
        // A file holding only the JSON literal null deserializes to null and is turned into this
        // error. A missing file or malformed JSON throws from the read or the parse instead.
        var config = JsonSerializer.Deserialize<EvidenceConfig>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("設定ファイルが空です: " + path);
        // The path is stored only after a successful parse, and is made absolute so that
        // OutputRoot does not depend on the current directory later.
        config.ConfigPath = Path.GetFullPath(path);
        return config;
    }

    /// <summary>
    /// Case-insensitive matching lets keys written as outputDir or keyColumns bind to the
    /// Pascal-case properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}

/// <summary>接続先のデータベース。</summary>
public sealed class DbConfig
{
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 3306;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string Database { get; set; } = "";
}

public enum TargetKind
{
    Table,
    Sql,
}

/// <summary>取得対象（テーブル、または SQL）。</summary>
public sealed class TargetConfig
{
    public string Name { get; set; } = "";

    /// <summary>"table" または "sql"。</summary>
    public string Type { get; set; } = "table";

    /// <summary>
    /// Any value other than sql, including an empty string or a typo, falls back to a table target.
    /// </summary>
    [JsonIgnore]
    public TargetKind Kind => string.Equals(Type, "sql", StringComparison.OrdinalIgnoreCase) ? TargetKind.Sql : TargetKind.Table;

    public string Table { get; set; } = "";
    public string? Where { get; set; }
    public string? OrderBy { get; set; }
    public string? Sql { get; set; }

    /// <summary>行を突き合わせるキー項目（未指定なら主キー、SQL は結果から自動判別）。</summary>
    public List<string> KeyColumns { get; set; } = [];

    /// <summary>比較する項目（未指定ならキー以外の項目）。</summary>
    public List<string> CompareColumns { get; set; } = [];
}
