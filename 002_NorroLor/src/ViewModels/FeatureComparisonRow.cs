namespace NorroLor.ViewModels;

/// <summary>
/// One row of the licence plans table: a feature and its value in up to three packages; IsBoldN
/// marks the current package's column, IsGroupHeader a section title (Feature only).
/// </summary>
public class FeatureComparisonRow
{
    public string Feature { get; set; } = "";
    public string Value0 { get; set; } = "";
    public string Value1 { get; set; } = "";
    public string Value2 { get; set; } = "";
    public bool IsBold0 { get; set; }
    public bool IsBold1 { get; set; }
    public bool IsBold2 { get; set; }
    public bool IsGroupHeader { get; set; }
}
