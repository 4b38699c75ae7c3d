/*
 * Builds a card as a WPF visual tree at the requested pixel width and height. The theme picks
 * three brushes, and the template picks which content record is fetched and which text stack is
 * laid out. A footer with the practitioner's signature goes below. The root Grid has a star row
 * for the body and an auto row for the footer, so the footer takes its natural height and the body
 * gets the rest. Every font size and gap is a fraction of width or height, so one layout scales
 * between the square and story sizes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Text;

namespace ZiweiPro.Desktop.Rendering;

/// <summary>
/// SNS投稿素材の正方形(1080x1080)／ストーリー(1080x1920)のレイアウトを <see cref="FrameworkElement"/> として
/// 組み立てる。<see cref="SnsCardImageExporter"/>がこれをレンダリングしてPNGを書き出す。
/// </summary>
public static class SnsCardElementBuilder
{
    /// <summary>
    /// Returns an element that is not attached to anything, and nothing here triggers layout, so
    /// the caller must run Measure and Arrange at the same width and height before rendering it.
    /// </summary>
    public static FrameworkElement Build(IZiweiCalculationEngine engine, ZiweiChart chart,
        SnsCardTemplateKind template, DateOnly date, SnsCardColorThemeKind theme,
        FortuneKit.Application.Operations.PractitionerProfile profile, double width, double height)
    {
        var (background, foreground, muted) = ThemeColors(theme);
        // Padding is 8% of the width, for example 86.4 px on a 1080-wide card, and is used on both
        // sides of the body and around the footer.
        var pad = width * 0.08;

        var root = new Grid { Width = width, Height = height, Background = background };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // A template value not listed falls through to an empty TextBlock, so the card still
        // renders with only its background and footer.
        FrameworkElement content = template switch
        {
            SnsCardTemplateKind.TodayFlow =>
                BuildTodayFlow(SnsContentBuilder.BuildTodayFlow(engine, chart, date), foreground, muted, width, height),
            SnsCardTemplateKind.MonthlyTheme =>
                BuildMonthlyTheme(SnsContentBuilder.BuildMonthlyTheme(engine, chart, date), foreground, muted, width, height),
            SnsCardTemplateKind.StarIntro =>
                BuildStarIntro(SnsContentBuilder.BuildStarIntro(date), foreground, muted, width, height),
            _ => new TextBlock(),
        };

        // 本文を幅いっぱいまで広げて縦中央に置く。
        // 長い本文でも Viewbox で縮小してカード内に収める。
        var body = WrapToFit(content, width - pad * 2);
        // The bottom margin is cut to 40% of the pad, about 34.6 px at width 1080, so the body
        // sits closer to the footer divider.
        body.Margin = new Thickness(pad, pad, pad, pad * 0.4);
        Grid.SetRow(body, 0);
        root.Children.Add(body);

        var footer = BuildFooter(profile, foreground, muted, pad);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        return root;
    }

    /// <summary>本文要素をカード幅に合わせて配置する。サイズ超過時はViewboxで縮小して収める。</summary>
    private static Viewbox WrapToFit(FrameworkElement content, double width)
    {
        // Fixing the width to the card's inner width makes wrapping TextBlocks break lines at that
        // width. The Viewbox measures its child with unbounded space, so without this they would
        // stretch into one long line.
        content.Width = width;
        content.HorizontalAlignment = HorizontalAlignment.Center;
        // With DownOnly, content that fits keeps its designed size. Only content larger than the
        // row is scaled, and it is scaled uniformly, so text and width shrink together.
        return new Viewbox
        {
            Child = content,
            Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,   // はみ出しは縮小
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
    }

    /// <summary>
    /// Each theme returns the background, main text and secondary text brushes. Any value not
    /// listed gets the white-background set.
    /// </summary>
    private static (Brush Background, Brush Foreground, Brush Muted) ThemeColors(SnsCardColorThemeKind theme) => theme switch
    {
        SnsCardColorThemeKind.PurpleGold => (Brush(ZiweiBranding.DefaultProfile.AccentColorHex), Brushes.White, Brush(195, 188, 224)),
        SnsCardColorThemeKind.WarmBeige => (Brush(243, 235, 221), Brush(31, 36, 48), Brush(124, 115, 99)),
        _ => (Brushes.White, Brush(31, 36, 48), Brush(107, 114, 128)),
    };

    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(System.Windows.Media.Color.FromRgb(r, g, b));

    /// <summary>
    /// ConvertFromString throws for a string it cannot read as a color, and that exception would
    /// abort the whole Build.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!);

    private static FrameworkElement BuildTodayFlow(SnsTodayFlowCard card, Brush fg, Brush muted, double width, double height)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Text($"{card.Date:yyyy年M月d日}の運気ヒント", width * 0.042, muted, TextAlignment.Center));
        stack.Children.Add(Text($"流日　{card.PalaceName}（{card.BranchKanji}）", width * 0.075, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, height * 0.03, 0, 0)));
        stack.Children.Add(Text(card.Note, width * 0.045, fg, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.03, 0, 0)));
        stack.Children.Add(Text("紫微斗数の枠内の目安です。", width * 0.026, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.04, 0, 0)));
        return stack;
    }

    private static FrameworkElement BuildMonthlyTheme(SnsMonthlyThemeCard card, Brush fg, Brush muted, double width, double height)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Text($"{card.Year}年{card.Month}月の流月テーマ", width * 0.042, muted, TextAlignment.Center));
        // A null palace name renders as an empty line, which keeps the stack's spacing unchanged.
        stack.Children.Add(Text(card.PalaceName ?? "", width * 0.09, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, height * 0.03, 0, 0)));
        stack.Children.Add(Text(card.StemBranch, width * 0.05, fg, TextAlignment.Center, margin: new Thickness(0, height * 0.015, 0, 0)));
        stack.Children.Add(Text("当月の四化　" + card.SihuaSummary, width * 0.036, fg, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.04, 0, 0)));
        return stack;
    }

    private static FrameworkElement BuildStarIntro(SnsStarIntroCard card, Brush fg, Brush muted, double width, double height)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Text("十四主星の紹介", width * 0.042, muted, TextAlignment.Center));
        // At width 1080 the star name is about 140 px, the largest text of any template.
        stack.Children.Add(Text(card.StarName, width * 0.13, fg, TextAlignment.Center, bold: true, margin: new Thickness(0, height * 0.04, 0, 0)));
        stack.Children.Add(Text(card.Hint, width * 0.06, fg, TextAlignment.Center, margin: new Thickness(0, height * 0.03, 0, 0)));
        stack.Children.Add(Text("紫微斗数の十四主星のひとつです。", width * 0.028, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.05, 0, 0)));
        return stack;
    }

    private static FrameworkElement BuildFooter(FortuneKit.Application.Operations.PractitionerProfile profile, Brush fg, Brush muted, double pad)
    {
        var stack = new StackPanel { Margin = new Thickness(pad, 0, pad, pad) };
        stack.Children.Add(new Border { BorderBrush = muted, BorderThickness = new Thickness(0, 1, 0, 0), Opacity = 0.4, Margin = new Thickness(0, 0, 0, 10) });
        // A blank practitioner name leaves only the brand. Otherwise the brand and name are joined
        // with a full-width space.
        var signature = string.IsNullOrWhiteSpace(profile.PractitionerName)
            ? profile.Brand
            : $"{profile.Brand}　{profile.PractitionerName}";
        // The footer font is a fixed 22 px and does not scale with card width.
        stack.Children.Add(Text(signature, 22, fg, TextAlignment.Center, bold: true));
        return stack;
    }

    /// <summary>
    /// Font sizes below 10 are raised to 10. For example, width*0.026 at width 300 gives 7.8, which
    /// becomes 10.
    /// </summary>
    private static TextBlock Text(string text, double fontSize, Brush foreground, TextAlignment alignment, bool bold = false, bool wrap = false, Thickness? margin = null)
        => new()
        {
            Text = text,
            FontSize = Math.Max(10, fontSize),
            Foreground = foreground,
            TextAlignment = alignment,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = margin ?? new Thickness(0)
        };
}
