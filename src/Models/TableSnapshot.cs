namespace EvidenceTool.Models;

/// <summary>1つの取得対象の取得結果（項目名と全行）。</summary>
public sealed class TableSnapshot
{
    public string TargetName { get; set; } = "";

    /// <summary>取得に使った SQL。</summary>
    public string Source { get; set; } = "";

    public List<string> Columns { get; set; } = [];

    public List<string> KeyColumns { get; set; } = [];

    /// <summary>キー項目が主キー（または SQL の結果のキー）か。</summary>
    public bool KeyIsPrimaryKey { get; set; }

    /// <summary>キー項目を SQL の結果から自動判別したか。</summary>
    public bool KeyAutoDetected { get; set; }

    /// <summary>行の値（NULL は <c>null</c>）。</summary>
    public List<string?[]> Rows { get; set; } = [];
}
