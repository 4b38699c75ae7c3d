/*
 * Builds a printable family compatibility report and saves it as a PDF. Export checks the request,
 * then scores every unordered pair of members once through the calculation engine. It lays out
 * four page groups in order: a cover with the member table, the grade matrix, the pair findings
 * and a closing disclaimer. The pair list is shared by the matrix and the findings pages, and each
 * pair keeps both member indices so the matrix can find it from either side. After QuestPDF writes
 * the file, the page count and file size are read back from disk.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using FortuneKit.Pdf;
using ZiweiPro.Application.Operations;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using static FortuneKit.Pdf.PdfReportComponents;

namespace ZiweiPro.Pdf;

public sealed class FamilyMatrixPdfExporter : IFamilyMatrixPdfExporter
{
    /// <summary>
    /// The only dependency, used by BuildPairs to analyze the two charts of each member pair.
    /// </summary>
    private readonly IZiweiCalculationEngine _engine;
    private const string FontName = "ZiweiMincho"; private const bool IsPremiumBuild = true;
    /// <summary>
    /// These files are registered under FontName on every export, looked up in resources/fonts
    /// below the application base directory.
    /// </summary>
    private static readonly string[] BundledFontFiles = ["ShipporiMincho-Medium.ttf", "ShipporiMincho-SemiBold.ttf", "ShipporiMincho-Bold.ttf"];
    // PDF容量抑止：ペア別詳細は先頭15組まで（全体はマトリクス表で網羅）
    private const int MaxPairDetails = 15;

    public FamilyMatrixPdfExporter(IZiweiCalculationEngine engine) => _engine = engine;

    public FamilyMatrixPdfResult Export(FamilyMatrixPdfRequest request)
    {
        // Both checks run before anything touches the file system, so a bad request leaves no
        // directory or font registration behind.
        if (string.IsNullOrWhiteSpace(request.FamilyName)) throw new ArgumentException("Family name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new ArgumentException("Output directory is required.", nameof(request));
        int n = request.Members.Count;
        // Allowing three to six members keeps the pair count between 3 (for 3 members) and 15 (for
        // 6 members), since n members give n(n-1)/2 pairs.
        if (n < 3 || n > 6) throw new ArgumentOutOfRangeException(nameof(request), $"家族相性マトリクスは3〜6名に対応しています（{request.Members.Count}名が指定されました）。");
        // Directory.CreateDirectory creates any missing parent folders and does nothing when the
        // folder already exists.
        Directory.CreateDirectory(request.OutputDirectory);
        // Fonts must be registered before the document is composed so that text set in FontName
        // can resolve.
        PdfFonts.EnsureRegistered(FontName, Path.Combine(AppContext.BaseDirectory, "resources", "fonts"), BundledFontFiles);
        // A missing profile falls back to the default profile, and the trial flag, theme and
        // sample labels go into the shared report context that every page builder reads.
        var ctx = new PdfReportContext(request.Profile ?? ZiweiBranding.DefaultProfile, request.IsTrial, FontName, ZiweiPremiumDesignThemes.Resolve(request.DesignThemeId), "体験版　SAMPLE", "【体験版・SAMPLE】 ");
        var members = request.Members;
        var pairs = BuildPairs(members);
        var scores = pairs.Select(p => p.Score).ToList();
        // The rounded mean of the pair scores: scores 72, 48 and 55 average 58.33 and give 58.
        // Math.Round rounds halves to even by default, so 58.5 also gives 58.
        int groupScore = scores.Count == 0 ? 0 : (int)Math.Round(scores.Average());
        string groupSummary = $"{members.Count} 名・{pairs.Count} 組の相性を計算しました（平均スコア {groupScore}点）。";
        // The order of these calls is the page order in the PDF. Each call opens its own page
        // section, which may flow onto several physical pages.
        var document = Document.Create(container =>
        {
            AddFamilyCoverPage(container, ctx, request.FamilyName, members, groupSummary);
            AddFamilyMatrixPage(container, ctx, members, pairs);
            AddFamilyPairDetailPages(container, ctx, pairs);
            AddFamilyClosingPage(container, ctx, request.FamilyName);
        });
        // A local timestamp to the second separates repeated exports for the same family, and the
        // whole name is passed through MakeSafeFileName before it is joined to the folder.
        string fileName = MakeSafeFileName($"{request.FamilyName}_{DateTime.Now:yyyyMMdd_HHmmss}_家族相性マトリクス.pdf");
        string path = Path.Combine(request.OutputDirectory, fileName);
        document.GeneratePdf(path);
        // The page count is read from the saved file because the findings section can spill over
        // an unknown number of pages.
        var pageCount = PdfPageCounter.Count(path);
        var fileSize = new FileInfo(path).Length;
        return new FamilyMatrixPdfResult(path, fileSize, pageCount, pairs.Count, DateTimeOffset.Now, $"家族相性マトリクスPDF（{members.Count}名・{pairs.Count}組）を作成しました。");
    }

    /// <summary>
    /// The loop with j starting at i + 1 yields each unordered pair exactly once, in the order
    /// (0,1), (0,2) … (1,2) …; for example, 4 members give 6 pairs. This order decides which pairs
    /// reach the findings pages.
    /// </summary>
    private List<MemberPair> BuildPairs(IReadOnlyList<FamilyMatrixMember> members)
    {
        var pairs = new List<MemberPair>();
        for (int i = 0; i < members.Count; i++)
        {
            for (int j = i + 1; j < members.Count; j++)
            {
                var result = _engine.Analyze(members[i].Chart, members[j].Chart);
                // A pair's score is the rounded mean of its theme scores: themes 70, 60 and 61
                // give 63.67, which rounds to 64. A result with no themes scores a neutral 50,
                // which grades as ○.
                int score = result.Themes.Count == 0 ? 50 : (int)Math.Round(result.Themes.Average(t => t.Score));
                pairs.Add(new MemberPair(i, j, members[i], members[j], result, score));
            }
        }
        return pairs;
    }

    /// <summary>
    /// A score of 65 or more gives ◎, 50 to 64 gives ○, and below 50 gives ▲; for example, 65 gives
    /// ◎, 64 gives ○ and 49 gives ▲.
    /// </summary>
    private static string GradeSymbol(int score) => score >= 65 ? "◎" : score >= 50 ? "○" : "▲";

    private static void AddFamilyCoverPage(IDocumentContainer container, PdfReportContext ctx, string familyName, IReadOnlyList<FamilyMatrixMember> members, string groupSummary)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "家族相性マトリクス鑑定書", $"{familyName} 様　ご家族・親しいご関係にある{members.Count}名の相性を一覧できる鑑定書");
                column.Item().PaddingTop(20).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Fixed widths for the number and birth date columns, so the name column
                        // takes the remaining width.
                        columns.ConstantColumn(30); columns.RelativeColumn(); columns.ConstantColumn(120);
                    });
                    // ヘッダー
                    table.Header(header =>
                    {
                        foreach (var head in new[] { "No", "お名前", "生年月日" })
                        {
                            header.Cell().Background(p.Navy).Padding(6)
                                  .Text(head).SemiBold().FontColor(QuestPDF.Helpers.Colors.White).FontSize(9.5f);
                        }
                    });
                    for (int i = 0; i < members.Count; i++)
                    {
                        var member = members[i];
                        // Odd rows get the palette's washi colour, so zero-based rows 1, 3 and 5
                        // are striped.
                        string bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(bg).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text((i + 1).ToString()).FontSize(10);
                        table.Cell().Background(bg).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text(member.DisplayName).FontSize(11).SemiBold().FontColor(p.Navy);
                        table.Cell().Background(bg).BorderBottom(0.8f).BorderColor(p.Line).Padding(6).Text(member.Chart.Input.BirthDate.ToString("yyyy年M月d日")).FontSize(10);
                    }
                });
                column.Item().PaddingTop(16).Text("総括").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Text(groupSummary).FontSize(10).LineHeight(1.6f);
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Text("本書は、ご家族や親しいご関係にある皆さまの間柄を、紫微斗数の相性鑑定でまとめてご覧いただくための資料です。どなたかを評価したり比較したりするものではなく、お互いの持ち味を知り、日々の関わり方を見つめ直すヒントとしてご活用ください。").FontSize(9.8f).LineHeight(1.6f);
                // The creation date is taken when the page is composed, in local time.
                column.Item().PaddingTop(12).Text($"作成日　{DateTime.Now:yyyy年M月d日}").FontSize(10).FontColor(p.SubInk);
            });
            AddFooter(page, ctx);
        });
    }

    private static void AddFamilyMatrixPage(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<FamilyMatrixMember> members, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "相性マトリクス", "総合評価　◎自然に寄り添える好相性・○工夫次第で安定する相性・▲違いを尊重する努力が要る相性（対角線は該当なしの―）");
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(78);
                        // The table needs one label column plus one column per member. The header
                        // below must add exactly 1 + n cells to fill the row.
                        foreach (var _ in members) columns.RelativeColumn();
                    });
                    // ヘッダー行
                    table.Header(header =>
                    {
                        // A blank corner cell keeps the member-name header cells aligned over
                        // their columns.
                        header.Cell().Background(p.Navy).Padding(5).Text(" ").FontSize(8.6f).FontColor(QuestPDF.Helpers.Colors.White);
                        foreach (var m in members)
                        {
                            header.Cell().Background(p.Navy).Padding(4).AlignCenter().Text(m.DisplayName).FontSize(8).SemiBold().FontColor(QuestPDF.Helpers.Colors.White);
                        }
                    });
                    for (int i = 0; i < members.Count; i++)
                    {
                        string rowBg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                        table.Cell().Background(rowBg).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).Text(members[i].DisplayName).FontSize(9).SemiBold().FontColor(p.Navy);
                        for (int j = 0; j < members.Count; j++)
                        {
                            // The diagonal shows a dash because a member is never paired with
                            // themself.
                            if (i == j)
                            {
                                table.Cell().Background(rowBg).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).AlignCenter().Text("―").FontSize(11).FontColor(p.SubInk);
                            }
                            else
                            {
                                // Pairs are stored only with IndexA below IndexB, so the lookup
                                // checks both orientations and the grid comes out mirrored across
                                // the diagonal. BuildPairs covers every i ≠ j, so First always
                                // finds a match.
                                var pair = pairs.First(pr => (pr.IndexA == i && pr.IndexB == j) || (pr.IndexA == j && pr.IndexB == i));
                                table.Cell().Background(rowBg).BorderBottom(0.8f).BorderColor(p.Line).Padding(5).AlignCenter().Text(GradeSymbol(pair.Score)).FontSize(13).Bold().FontColor(p.Navy);
                            }
                        }
                    }
                });
                column.Item().PaddingTop(10).Text("※ 評価記号は既存の1対1相性鑑定（成立関係・テーマ別スコアの平均・補完/沖）の区分をそのまま用いています。優劣ではなく、関わり方の目安としてご覧ください。").FontSize(8.6f).FontColor(p.SubInk);
            });
            AddFooter(page, ctx);
        });
    }

    private static void AddFamilyPairDetailPages(IDocumentContainer container, PdfReportContext ctx, IReadOnlyList<MemberPair> pairs)
    {
        var p = ctx.Palette;
        // Only the first MaxPairDetails pairs, in BuildPairs order, get detail blocks; the matrix
        // still shows every pair.
        var shown = pairs.Take(MaxPairDetails).ToList();
        // All blocks go into one page section, and QuestPDF flows the column onto as many pages as
        // it needs.
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "ペア別　相性の詳しい所見", $"{shown.Count}組・テーマ別評価／成立した関係／ひとこと所見");
                foreach (var pair in shown)
                {
                    // ShowEntire keeps a pair block whole, moving it to the next page instead of
                    // splitting it.
                    column.Item().PaddingTop(14).ShowEntire().Column(block =>
                    {
                        block.Item().Background(p.Washi).Border(0.8f).BorderColor(p.Line).Padding(8).Row(row =>
                        {
                            row.RelativeItem().Text(pair.A.DisplayName + "　×　" + pair.B.DisplayName).FontSize(12).Bold().FontColor(p.Navy);
                            row.AutoItem().Text($"{GradeSymbol(pair.Score)}　{pair.Score}点").FontSize(12).Bold().FontColor(p.Enji);
                        });
                        block.Item().PaddingTop(6).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(64); columns.ConstantColumn(40); columns.RelativeColumn();
                            });
                            // One row per theme gives the theme name, its score and a short point.
                            // The pair's grade comes from the mean of these scores.
                            foreach (var t in pair.Result.Themes)
                            {
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).Text(t.Theme).FontSize(8.6f).SemiBold();
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).AlignCenter().Text(t.Score.ToString()).FontSize(8.2f).FontColor(p.Navy);
                                table.Cell().BorderBottom(0.5f).BorderColor(p.Line).Padding(3).Text(t.Point).FontSize(8.2f).FontColor(p.SubInk);
                            }
                        });
                        // With no relations a fixed notice is shown; otherwise the relation names
                        // are joined with full-width slashes.
                        string relations = pair.Result.Relations.Count == 0
                            ? "特筆すべき成立関係は検出されませんでした。"
                            : string.Join("／", pair.Result.Relations.Select(r => r.Relation));
                        block.Item().PaddingTop(6).Text("成立した関係　" + relations).FontSize(8.4f).FontColor(p.SubInk).LineHeight(1.5f);
                        block.Item().PaddingTop(4).Text("ひとこと　" + FirstLine(pair.Result.Summary)).FontSize(8.6f).FontColor(p.Ink).LineHeight(1.5f);
                    });
                }
                // The overflow note appears only when the full pair list is longer than the limit
                // applied above.
                if (pairs.Count > MaxPairDetails)
                {
                    column.Item().PaddingTop(12).Text($"※ 組み合わせが多いため、ペア詳細は{MaxPairDetails}組まで掲載しています。全体のご関係は前ページの相性マトリクスをご覧ください。").FontSize(8.4f).FontColor(p.SubInk);
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Returns the summary's first line after turning CRLF into LF: "A\r\nB" gives "A". If that
    /// first line is blank, as in "\nB", the whole summary is returned unchanged.
    /// </summary>
    private static string FirstLine(string summary)
    {
        var first = summary.Replace("\r\n", "\n").Split('\n').FirstOrDefault();
        return string.IsNullOrWhiteSpace(first) ? summary : first;
    }

    private static void AddFamilyClosingPage(IDocumentContainer container, PdfReportContext ctx, string familyName)
    {
        var p = ctx.Palette;
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "結び・ご利用にあたって");
                column.Item().PaddingTop(12).Text($"{familyName} 様のご家族・親しいご関係にある皆さまが、それぞれの持ち味を知り、日々の関わり方を見つめ直すきっかけになれば幸いです。紫微斗数の枠内での目安であり、将来を保証するものではありません。")
                      .FontSize(10.5f).LineHeight(1.65f);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(p.Enji);
                // The profile's own disclaimer comes first, followed by a fixed no-reproduction
                // line on a new line.
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。")
                      .FontSize(9.5f).LineHeight(1.6f);
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// One scored pair: the indices of the two members in the request list (IndexA always below
    /// IndexB), the members themselves, the engine's full result and the rounded mean score.
    /// </summary>
    private sealed record class MemberPair(int IndexA, int IndexB, FamilyMatrixMember A, FamilyMatrixMember B, ZiweiCompatibilityResult Result, int Score);
}
