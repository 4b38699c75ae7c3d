/*
 * Adds two premium-only colour themes, publishes them as a list, and resolves a theme id against
 * that list before falling back to the core theme resolver. Each theme pairs a seven-colour
 * palette with a label, an empty cover image, a watermark colour and the premium-only flag.
 * Resolve is the single entry point that exporters use to pick colours, so a theme missing from
 * PremiumOnly is reachable only through the core resolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FortuneKit.Pdf;

namespace ZiweiPro.Pdf;

/// <summary>
/// 紫微斗数 Premium 専用の PDFデザインテーマ。
/// </summary>
public static class ZiweiPremiumDesignThemes
{
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// 紫＋紺＋金のブレンド紫紺（新色）。
    /// PdfPalette は 7 引数（Navy/Enji/Gold/GoldLight/Washi/Ink/SubInk）。
    /// </summary>
    public static ReportDesignTheme ShibouMurasaki { get; } = new ReportDesignTheme(
        Id: "shibou-murasaki",
        Label: "紫紺（紫微斗数アクセント・プレミアム限定）",
        Palette: new PdfPalette(
            Navy: "#5A3FA0",       // 紫ベースの紺（見出し・表ヘッダー）
            Enji: "#8B6F3C",       // 金に近い暖色アクセント（強調線）
            Gold: "#7458A8",       // 装飾の細線
            GoldLight: "#D6CCE8",  // 薄い紫（セル背景・バッジ帯）
            Washi: "#EFEAF7",      // 和紙カード背景（薄い紫白）
            Ink: "#211A38",        // 本文色（深い紫紺）
            SubInk: "#4A3D72"       // 補助色
        ),
        CoverImage: "",
        WatermarkColor: "#F6F3FB",
        PremiumDesignOnly: true
    );

    /// <summary>
    /// 生成り×墨（新色）。
    /// PdfPalette は 7 引数。
    /// </summary>
    public static ReportDesignTheme KinariSumi { get; } = new ReportDesignTheme(
        Id: "kinari-sumi",
        Label: "生成り墨（クリーム×墨・プレミアム限定）",
        Palette: new PdfPalette(
            Navy: "#33302A",       // 墨色ベースの見出しバー
            Enji: "#8C7A5A",       // 落ち着いた金（強調線）
            Gold: "#5A5245",       // 細線
            GoldLight: "#DDD3BE",  // 生成りベースのバッジ帯
            Washi: "#FBF7EE",      // クリーム
            Ink: "#221F1A",        // 墨
            SubInk: "#54493A"       // 補助色
        ),
        CoverImage: "",
        WatermarkColor: "#FCF8EE",
        PremiumDesignOnly: true
    );

    /// <summary>プレミアム限定の紫微斗数デザインテーマ一覧。</summary>
    public static IReadOnlyList<ReportDesignTheme> PremiumOnly { get; } =
    [
        ShibouMurasaki,
        KinariSumi
    ];

    /// <summary>
    /// 解決順序を担保する: Premium 限定テーマ → Core の標準テーマ。
    /// </summary>
    public static ReportDesignTheme Resolve(string? id)
    {
        // The match is ordinal and case-insensitive, so "Kinari-Sumi" still selects KinariSumi.
        // Both premium Ids are non-empty, so a null id never matches here.
        var found = PremiumOnly.FirstOrDefault(t =>
            string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        // Checking the premium list first means a premium id wins over any core theme that uses
        // the same id.
        if (found is not null) return found;
        // Null, unknown and core ids all go to the core resolver unchanged.
        return FortuneKit.Pdf.ReportDesignThemes.Resolve(id);
    }
}
