namespace Norvalix.Core.Entities;

/// <summary>A key/value row; Value holds JSON or a plain string.</summary>
public class Setting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>A named sequence, written only by the raw upsert in Numbering.NextAsync.</summary>
public class DocumentCounter
{
    public string Key { get; set; } = "";
    public long Value { get; set; }
}
