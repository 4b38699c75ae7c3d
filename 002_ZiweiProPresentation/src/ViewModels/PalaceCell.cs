namespace ZiweiPro.Presentation.ViewModels;

/// <summary>12 宫格数据。</summary>
public sealed record PalaceCell(int GridRow, int GridCol, string PalaceName, string AltName,
    string Branch, string StemBranch,
    string MajorStars, string MinorStars, string Sihua, string Brightness,
    string DecadeAge, bool IsMing, bool IsBody, bool IsCurrentDecade, string SelfTransform);
