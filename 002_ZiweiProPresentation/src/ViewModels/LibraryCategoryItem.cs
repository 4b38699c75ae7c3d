using ZiweiPro.Presentation.Models;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>ライブラリの 1 カテゴリ行。</summary>
public sealed record LibraryCategoryItem(string Name, string DisplayName, int Count);
