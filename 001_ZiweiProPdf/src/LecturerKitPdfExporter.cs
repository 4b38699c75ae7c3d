/*
 * Writes the lecturer kit as a PDF: a cover naming only the subject's birth decade and gender,
 * the reading steps (masked steps carry a mark telling that personal data was replaced by ●), the
 * quiz for students, the answer key on its own page so it can be left out of copies, and the FAQ.
 */
using FortuneKit.Domain;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Learning;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Pdf;

/// <summary>「講師キット」のPDF生成実装。</summary>
public sealed class LecturerKitPdfExporter : ILecturerKitPdfExporter
{
    /// <summary>
    /// Nothing is checked here. All five pages (cover, steps, quiz, answers, FAQ) are always added,
    /// even when a list is empty.
    /// </summary>
    public LecturerKitPdfResult Export(LecturerKitPdfRequest request)
    {
        var ctx = ReportPdfParts.CreateContext(request.Profile, request.IsTrial, request.DesignThemeId);
        // Any level other than Intermediate is labelled 初級.
        var levelLabel = request.Level == LecturerKitLevel.Intermediate ? "中級" : "初級";

        var document = Document.Create(container =>
        {
            ReportPdfParts.AddPage(container, ctx, request.Title, $"{levelLabel}　{ctx.Profile.Brand}", (column, p) =>
            {
                column.Item().PaddingTop(16).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    // Only the birth decade is shown, e.g. 1985 gives 1980年代.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "題材の命盤", $"{request.BirthDate.Year / 10 * 10}年代生まれ・{request.Gender switch { Gender.Male => "男性", Gender.Female => "女性", _ => "性別不明" }}");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "レベル", levelLabel);
                    // The three counts are the list lengths as passed in.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "構成", $"手順 {request.Steps.Count}／小テスト {request.Quiz.Count}問／よくある質問 {request.Faqs.Count}");
                });
                // The cover states that personal data is masked, but nothing here masks anything;
                // step bodies are printed exactly as the caller supplied them.
                column.Item().PaddingTop(16).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("個人情報（生年月日時・年齢）は伏せ字（●）にしています。実際の鑑定では必ずご本人の同意を得たうえで命盤を扱ってください。")
                    .FontSize(9.8f).LineHeight(1.6f);
            });
            ReportPdfParts.AddPage(container, ctx, "読み解きの手順", "この命盤を順に読んでいきます", (column, p) =>
            {
                foreach (var step in request.Steps)
                {
                    // The mask mark is added after the title only for steps whose IsMasked flag is
                    // set.
                    column.Item().PaddingTop(12).Text($"手順{step.Number}　{step.Title}{(step.IsMasked ? "　［個人情報マスク］" : "")}")
                        .FontSize(11.5f).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Text(step.Body).FontSize(10.2f).LineHeight(1.65f);
                    column.Item().PaddingTop(3).Text("ポイント：" + step.Point).FontSize(9.4f).FontColor(p.SubInk);
                }
            });
            ReportPdfParts.AddPage(container, ctx, "小テスト", "正しいものを一つ選んでください", (column, p) =>
            {
                foreach (var q in request.Quiz)
                {
                    column.Item().PaddingTop(12).Text($"問{q.Number}　{q.Question}").FontSize(10.8f).SemiBold().FontColor(p.Navy);
                    // Choices are numbered by position starting at 1, for example (1)…(2)…, and
                    // all sit on one line separated by full-width spaces.
                    column.Item().PaddingTop(4).Text(string.Join("　", q.Choices.Select((c, i) => $"（{i + 1}）{c}"))).FontSize(10.2f);
                }
            });
            // Answers get their own page, so the quiz page carries no answers; the subtitle asks
            // lecturers to remove it before handing copies out.
            ReportPdfParts.AddPage(container, ctx, "解答と解説", "講師用（受講生への配布時は外してください）", (column, p) =>
            {
                foreach (var q in request.Quiz)
                {
                    // Answer is printed as given; it is not checked against Choices.
                    column.Item().PaddingTop(10).Text($"問{q.Number}　正解：{q.Answer}").FontSize(10.6f).SemiBold().FontColor(p.Enji);
                    column.Item().PaddingTop(3).Text(q.Explanation).FontSize(9.8f).LineHeight(1.6f);
                }
            });
            ReportPdfParts.AddPage(container, ctx, "よくある質問", "用語の確認", (column, p) =>
            {
                foreach (var faq in request.Faqs)
                {
                    column.Item().PaddingTop(10).Text("Q. " + faq.Question).FontSize(10.6f).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(3).Text("A. " + faq.Answer).FontSize(10f).LineHeight(1.6f);
                }
                // The FAQ page ends with the profile disclaimer; any disclaimer in the request is
                // not used here. A fixed line about copying is added after it.
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).FontColor(p.Enji).SemiBold();
                column.Item().PaddingTop(4).Text(ctx.Profile.Disclaimer + "\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
        });

        // The file size from Write is discarded because the result type carries only the path and
        // page count.
        var (filePath, _, pageCount) = ReportPdfParts.Write(document, request.OutputDirectory, $"講師キット_{DateTime.Now:yyyyMMdd_HHmmss}_{levelLabel}.pdf");
        return new LecturerKitPdfResult(filePath, pageCount,
            $"講師キット（{levelLabel}）を作成しました。手順 {request.Steps.Count}・小テスト {request.Quiz.Count}問。");
    }
}
