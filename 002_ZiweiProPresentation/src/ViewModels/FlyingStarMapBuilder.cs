/*
 * Turns a chart's transformation data into the node-and-arrow model that ChartSvgBuilder draws as
 * the flying-star map. Twelve nodes come from casting 0–11 to EarthBranch, so each node's index
 * equals its branch's enum value and fixes its place on the ring. Birth marks are star name plus a
 * one-character kind, self marks read 自 + kind + (star), and arrows carry the kind's enum name for
 * colouring.
 */
using ZiweiPro.Core.Domain;
using ZiweiPro.Presentation.Models;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>
/// 飛星盤モデルの表示用データ整形（命盤の四化情報から宮ノードと飛化の弧を作る）。
/// </summary>
public static class FlyingStarMapBuilder
{
    public static FlyingStarMapModel Build(ZiweiChart chart)
    {
        var nodes = new List<FlyingStarMapNode>(12);
        for (var i = 0; i < 12; i++)
        {
            var branch = (EarthBranch)i;
            var palace = chart.PalaceAt(branch);
            // A None kind adds no suffix, so the mark is the bare star name.
            var births = chart.BirthTransformations
                .Where(t => t.Branch == branch)
                .Select(t => t.StarName + ShortKind(t.Kind))
                .ToList();
            var selfMarks = palace.SelfTransforms
                .Select(s => $"自{ShortKind(s.Kind)}({s.StarName})")
                .ToList();
            nodes.Add(new FlyingStarMapNode(
                i, ZiweiCodes.Kanji(branch), palace.Name,
                branch == chart.MingBranch, branch == chart.BodyBranch, births, selfMarks));
        }
        var arrows = chart.FlyingTransforms.Select(f => new FlyingStarMapArrow(
            ZiweiCodes.Index(f.FromBranch), ZiweiCodes.Index(f.ToBranch),
            f.Kind.ToString(), f.StarName, f.FromPalace, f.ToPalace)).ToList();
        return new FlyingStarMapModel(nodes, arrows);
    }

    /// <summary>四化種別の一文字記号（化禄→禄）。</summary>
    internal static string ShortKind(SihuaKind kind) =>
        kind == SihuaKind.None ? "" : kind.ToString()[1..];
}
