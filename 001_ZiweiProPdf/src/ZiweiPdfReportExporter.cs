/*
 * Turns a ReportExportRequest into a QuestPDF document, which is either written to a PDF file or
 * rasterised into PNG page images for preview. Both entry points check the request, register the
 * bundled font, build the same PdfReportContext and call BuildDocument, so a preview shows exactly
 * the pages of the file, trial watermarks included. BuildDocument picks a builder by report kind.
 * The standard and lifetime builders collect keyed chapter descriptors, reorder and filter them
 * with the layout from the optional store, and then emit the cover, the chapters, an optional
 * custom chapter and a closing page, in that order. Summary, annual and compatibility reports use
 * a fixed page sequence. Page helpers pick their rows from request.SummaryLines by exact Group
 * string and their images from request.ChartSvgs by index.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Pdf;

/// <summary>
/// 標準／一生の鑑定書PDF（表紙・章構成・装飾ページ）と、要約版・流年運勢・相性の各鑑定書を生成する。
/// 明朝体（Shippori 系）を同梱フォントとして登録して使用する。
/// </summary>
public sealed class ZiweiPdfReportExporter : IReadingReportExporter, IReadingReportPreviewer
{
    // Shippori系同梱明朝。
    private const string FontName = "ZiweiMincho";

    /// <summary>プレミアム版としてビルドするかどうか。</summary>
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// 結びのページ等で使う本文見出し語。
    /// 要約版・標準版は「命盤の総論」、相性版は「総合所見」。
    /// </summary>
    private const string SummaryHeading = "命盤の総論";
    /// <summary>
    /// Used as the closing-page heading of the compatibility report, and also as the first
    /// narrative keyword that both the summary and compatibility builders pass to
    /// AddReadingNarrativePages.
    /// </summary>
    private const string CompatibilitySummaryHeading = "総合所見";

    /// <summary>
    /// Passed with FontName and the resources/fonts folder under the application base directory to
    /// PdfFonts.EnsureRegistered, which both entry points call before any page that uses FontName
    /// is built.
    /// </summary>
    private static readonly string[] BundledFontFiles =
    [
        "ShipporiMincho-Medium.ttf",
        "ShipporiMincho-SemiBold.ttf",
        "ShipporiMincho-Bold.ttf"
    ];

    /// <summary>
    /// Optional; when it is null, LoadLayoutSettings yields null, standard and lifetime reports
    /// keep the default chapter order, and no custom chapter page is added.
    /// </summary>
    private readonly IReportLayoutStore? _layoutStore;

    public ZiweiPdfReportExporter(IReportLayoutStore? layoutStore = null)
    {
        _layoutStore = layoutStore;
    }

    /// <summary>
    /// Does all of its work synchronously and returns an already completed task; the cancellation
    /// token is checked once before any work, so generation that has started runs to the end.
    /// </summary>
    public Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // The customer name is required because it goes into both the file name and the cover;
        // names that are only whitespace are rejected as well.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(request));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Creates any missing parent folders too, and does nothing if the folder already exists,
        // so GeneratePdf below always has a folder to write into.
        Directory.CreateDirectory(request.OutputDirectory);
        // The same label is used in the file name and the result message; any kind not listed
        // falls back to the standard label, matching the default branch of BuildDocument.
        var typeLabel = request.Kind switch
        {
            ReportExportKind.Summary => "要約版鑑定書",
            ReportExportKind.AnnualFortune => "流年運勢レポート",
            ReportExportKind.Compatibility => "相性鑑定書",
            ReportExportKind.Lifetime => "一生鑑定書",
            _ => "標準版鑑定書"
        };
        // The name has the form {customer}_{yyyyMMdd_HHmmss}_{label}.pdf in local time, to the
        // second, and the whole string, extension included, goes through MakeSafeFileName; two
        // exports of the same kind for the same customer within one second produce the same path.
        var fileName = PdfReportComponents.MakeSafeFileName($"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_{typeLabel}.pdf");
        var path = Path.Combine(request.OutputDirectory, fileName);

        // This must come before BuildDocument, because every page built there refers to FontName
        // through ctx.
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        // Uses ZiweiBranding.DefaultProfile when the request supplies no profile.
        var profile = request.Profile ?? ZiweiBranding.DefaultProfile;
        // RenderPagesAsync builds this context the same way, with the same watermark texts; the
        // two must stay identical or previews will differ from exported files.
        var ctx = new PdfReportContext(
            profile, request.IsTrial, FontName, ZiweiPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialWatermarkMain: "体験版　SAMPLE",
            TrialWatermarkFooter: "【体験版・SAMPLE】 ");

        // Layout settings are loaded again for each export, so a layout saved between two exports
        // applies to the next one.
        var layoutSettings = LoadLayoutSettings();
        var document = BuildDocument(request, ctx, layoutSettings);
        document.GeneratePdf(path);

        // The size is read back from the written file; the timestamp in the result is taken after
        // generation, separately from the one in the file name, so the two can differ by the
        // generation time.
        var info = new FileInfo(path);
        return Task.FromResult(new ReportExportResultDto(path, info.Length, DateTimeOffset.Now, $"{typeLabel}（PDF）を作成しました。"));
    }

    /// <summary>
    /// Returns null when no layout store was given to the constructor.
    /// </summary>
    private ReportLayoutSettings? LoadLayoutSettings() => _layoutStore?.Load();

    /// <summary>
    /// Only the standard and lifetime builders receive layout settings; summary, annual and
    /// compatibility reports ignore chapter order and the custom chapter.
    /// </summary>
    private static QuestPDF.Fluent.Document BuildDocument(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings) => request.Kind switch
    {
        ReportExportKind.Summary => BuildSummary(request, ctx),
        ReportExportKind.AnnualFortune => BuildAnnualFortune(request, ctx),
        ReportExportKind.Compatibility => BuildCompatibility(request, ctx),
        ReportExportKind.Lifetime => BuildLifetime(request, ctx, layoutSettings),
        _ => BuildStandard(request, ctx, layoutSettings)
    };

    /// <summary>
    /// 指定した鑑定書の各ページをPNG画像に描画する。
    /// PDFと同じ本文・装飾（透かしを含む）を、そのままアプリ内の表示に使うための経路。
    /// </summary>
    public Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
    {
        // Unlike ExportAsync, nothing is written to disk here, so no output directory is needed;
        // only the customer name is required.
        if (string.IsNullOrWhiteSpace(request.CustomerName))
        {
            throw new ArgumentException("Customer name is required.", nameof(request));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The same font registration as the export path, needed because the pages use FontName.
        PdfFonts.EnsureRegistered(
            FontName,
            Path.Combine(AppContext.BaseDirectory, "resources", "fonts"),
            BundledFontFiles);

        var profile = request.Profile ?? ZiweiBranding.DefaultProfile;
        // Must stay in step with the context built in ExportAsync so that preview pages match the
        // exported PDF.
        var ctx = new PdfReportContext(
            profile, request.IsTrial, FontName, ZiweiPremiumDesignThemes.Resolve(request.DesignThemeId),
            TrialWatermarkMain: "体験版　SAMPLE",
            TrialWatermarkFooter: "【体験版・SAMPLE】 ");

        // ラスタライズDPIを150にして体験版SAMPLEの視認性を維持しつつ、1ページあたりのPNGサイズを抑える。
        var imageSettings = new ImageGenerationSettings
        {
            RasterDpi = 150,
            ImageFormat = ImageFormat.Png,
            ImageCompressionQuality = ImageCompressionQuality.High
        };
        // The layout is loaded per call, so chapter order and the custom chapter match what an
        // export made at the same moment would produce.
        var layoutSettings = LoadLayoutSettings();
        var document = BuildDocument(request, ctx, layoutSettings);
        // ToList generates every page at once and returns one PNG byte array per page in document
        // order, so memory grows with page count.
        var pages = document.GenerateImages(imageSettings).ToList();
        return Task.FromResult<IReadOnlyList<byte[]>>(pages);
    }

    // ---------- 章構成（標準版／一生の鑑定書）の並べ替え・有無 ----------

    /// <summary>
    /// 保存されたレイアウト設定の順に有効な章を並べ、設定に現れない章は既定順のまま末尾に加える。
    /// 設定が無い場合は既定の並びをそのまま返す。
    /// </summary>
    private static List<ChapterDescriptor> ApplyChapterLayout(List<ChapterDescriptor> all, IReadOnlyList<ReportChapterSetting>? settings)
    {
        // With no saved order, the same list instance is returned, so the chapters appear in the
        // order the builder created them.
        if (settings is null || settings.Count == 0)
        {
            return all;
        }

        // Keys in all must be unique, because ToDictionary throws on a duplicate key; each builder
        // therefore adds a given key at most once.
        var byKey = all.ToDictionary(d => d.Key);
        // Every key from the settings is marked seen, disabled ones and unknown ones included, and
        // that is what keeps a disabled chapter out of the second loop; for a key listed twice,
        // only its first entry counts, because seen.Add comes first in the condition. Example:
        // settings [annual on, chart off, basic-info on] give annual, basic-info, then the other
        // defaults without chart.
        var seen = new HashSet<string>();
        var ordered = new List<ChapterDescriptor>();
        foreach (var setting in settings)
        {
            if (seen.Add(setting.Key) && setting.Enabled && byKey.TryGetValue(setting.Key, out var descriptor))
            {
                ordered.Add(descriptor);
            }
        }
        // Chapters the settings never mention, such as data-dependent deep-dive chapters, are
        // appended in their default order and are enabled.
        foreach (var descriptor in all)
        {
            if (seen.Add(descriptor.Key))
            {
                ordered.Add(descriptor);
            }
        }
        return ordered;
    }

    /// <summary>レイアウト設定に独自章（タイトルと本文）が入力されていれば、その章のページを追加する。</summary>
    private static void AppendCustomChapterIfPresent(IDocumentContainer container, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // Without layout settings there is no custom chapter.
        if (layoutSettings is null)
        {
            return;
        }
        var title = (layoutSettings.CustomChapterTitle ?? "").Trim();
        var body = (layoutSettings.CustomChapterBody ?? "").Trim();
        // Both title and body must be non-empty after trimming; a title with no body, or a body
        // with no title, adds no page.
        if (title.Length == 0 || body.Length == 0)
        {
            return;
        }
        AddCustomChapterPage(container, ctx, title, body);
    }

    private static QuestPDF.Fluent.Document BuildStandard(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        // The summary lines are shared by every table chapter; each chapter filters them by its
        // own group names.
        var lines = request.SummaryLines;
        var descriptors = BuildStandardChapterDescriptors(request, ctx);
        // This deep-dive chapter exists only when at least one row has the group; it is appended
        // after the defaults, so it comes last unless the saved layout places it.
        if (lines.Any(l => l.Group == "宮位深読み"))
        {
            descriptors.Add(new ChapterDescriptor(
                "palace-depth-deepdive",
                c => PdfReportComponents.AddGroupTablePage(c, ctx, "宮位深読み", "十二宮それぞれが持つ意味をより深く読み解く（プロプレミアム解説文庫）", request.SummaryLines, "宮位深読み")));
        }
        // Flying-star, complete-guide and domain chapters are appended after the deep-dive
        // chapter, again only when their data exists.
        AddSihuaAndDomainChapters(descriptors, request, ctx);
        // The standard report uses StandardChapters and the lifetime report uses LifetimeChapters,
        // so the two orders are saved and applied separately.
        var ordered = ApplyChapterLayout(descriptors, layoutSettings?.StandardChapters);

        // The cover and closing page sit outside the chapter list, so a layout can neither move
        // nor disable them; the custom chapter always comes just before the closing page.
        return QuestPDF.Fluent.Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "標準版　総合鑑定");
            // An enabled chapter can still add no page, for example the chart chapter when there
            // are no SVGs or the day calendar when there is no calendar SVG.
            foreach (var d in ordered) d.Render(container);
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    /// <summary>
    /// 各章の描画処理と、レイアウト設定で使う安定キーを対にした、並べ替え可能な章の識別単位。
    /// </summary>
    private sealed record ChapterDescriptor(string Key, Action<IDocumentContainer> Render);

    /// <summary>
    /// 標準・一生の章の既定順序を、安定キー付きのデスクリプタとして構築する
    /// （この順序がユーザー未保存時の並び）。
    /// </summary>
    private static List<ChapterDescriptor> BuildStandardChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        // These key strings are what saved settings refer to; renaming one breaks the match for
        // saved entries, so that chapter would return to its default position and be enabled
        // again.
        var lines = request.SummaryLines;
        return
        [
            new("basic-info", c => AddBasicInfoPage(c, request, ctx)),
            new("chart", c => AddChartPage(c, request, ctx)),
            new("chart-skeleton", c => PdfReportComponents.AddGroupTablePage(c, ctx, "命盤の骨格", "命宮・身宮・五行局・主星の配置", lines, "命盤", "命身宮", "五行局")),
            new("palace-stars", c => PdfReportComponents.AddGroupTablePage(c, ctx, "十二宮の星々", "命宮から各宮の主星・副星・廟旺", lines, "十二宮", "宮", "主星", "副星")),
            new("birth-sihua", c => PdfReportComponents.AddGroupTablePage(c, ctx, "生年四化と星の働き", "化禄・化権・化科・化忌の配置と作用", lines, "四化", "生年四化", "廟旺")),
            new("narrative", c => PdfReportComponents.AddReadingNarrativePages(c, ctx, request.ReadingText, "鑑定本文", "命盤が物語る、性質・才能・運気のすべて")),
            new("decades", c => PdfReportComponents.AddGroupTablePage(c, ctx, "大限（10年運）", "10年ごとに巡る宮と運勢の流れ", lines, "大限")),
            new("annual", c => PdfReportComponents.AddGroupTablePage(c, ctx, "流年（年運）", "年ごとに巡る宮・流年四化の流れ", lines, "流年", "年運", "月運")),
            new("day-calendar", c => AddDayCalendarPage(c, request, ctx))
        ];
    }

    /// <summary>
    /// Same page frame as the standard report, but with the lifetime chapter set and the lifetime
    /// layout.
    /// </summary>
    private static QuestPDF.Fluent.Document BuildLifetime(ReportExportRequest request, PdfReportContext ctx, ReportLayoutSettings? layoutSettings)
    {
        var descriptors = BuildLifetimeChapterDescriptors(request, ctx);
        var ordered = ApplyChapterLayout(descriptors, layoutSettings?.LifetimeChapters);

        return QuestPDF.Fluent.Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "一生鑑定書　大限十期全展開");
            foreach (var d in ordered) d.Render(container);
            AppendCustomChapterIfPresent(container, ctx, layoutSettings);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    private static List<ChapterDescriptor> BuildLifetimeChapterDescriptors(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        // Starts from the nine standard chapters, including basic info and the chart pages, and
        // appends the lifetime-only chapters after them.
        var descriptors = BuildStandardChapterDescriptors(request, ctx); // chart系はこちらに含まれる
        descriptors.Add(new("life-overview", c => AddLifeOverviewPage(c, request, ctx)));
        descriptors.Add(new("decade-overview", c => AddDecadeOverviewPage(c, request, ctx)));
        descriptors.Add(new("decade-periods", c => AddDecadePeriodPages(c, request, ctx)));
        descriptors.Add(new("monthly-daily-guide", c => AddMonthlyDailyGuidePage(c, request, ctx)));
        // Each deep-dive chapter below is added only when at least one summary line carries its
        // exact group name.
        if (lines.Any(l => l.Group == "大限期深読み"))
        {
            descriptors.Add(new(
                "decade-deepdive",
                c => PdfReportComponents.AddGroupTablePage(c, ctx, "大限期深読み", "大限10期それぞれの10年をより深く読み解く（プロプレミアム解説文庫）", request.SummaryLines, "大限期深読み")));
        }
        if (lines.Any(l => l.Group == "格局深読み"))
        {
            descriptors.Add(new(
                "geju-deepdive",
                c => PdfReportComponents.AddGroupTablePage(c, ctx, "格局深読み", "検出された格局をより深く読み解く（プロプレミアム解説文庫）", request.SummaryLines, "格局深読み")));
        }
        if (lines.Any(l => l.Group == "流年支深読み"))
        {
            descriptors.Add(new(
                "annual-branch-deepdive",
                c => PdfReportComponents.AddGroupTablePage(c, ctx, "流年支深読み", "巡ってくる年の地支をより深く読み解く（プロプレミアム解説文庫）", request.SummaryLines, "流年支深読み")));
        }
        if (lines.Any(l => l.Group == "宮位深読み"))
        {
            descriptors.Add(new(
                "palace-depth-deepdive",
                c => PdfReportComponents.AddGroupTablePage(c, ctx, "宮位深読み", "十二宮それぞれが持つ意味をより深く読み解く（プロプレミアム解説文庫）", request.SummaryLines, "宮位深読み")));
        }
        if (lines.Any(l => l.Group == "流月深読み"))
        {
            descriptors.Add(new(
                "monthly-flow-deepdive",
                c => PdfReportComponents.AddGroupTablePage(c, ctx, "流月深読み", "一年を通した月ごとの過ごし方をより深く読み解く（プロプレミアム解説文庫）", request.SummaryLines, "流月深読み")));
        }
        // Appended last, after the lifetime deep-dives, so their default position is at the end.
        AddSihuaAndDomainChapters(descriptors, request, ctx);
        return descriptors;
    }

    /// <summary>
    /// 四化飛星マップ・四化完全ガイド・領域リーディングの各章を、データがある場合に標準・一生の鑑定書へ追加する。
    /// </summary>
    private static void AddSihuaAndDomainChapters(List<ChapterDescriptor> descriptors, ReportExportRequest request, PdfReportContext ctx)
    {
        // 四化飛星マップは4図目（chart[3]）がある場合のみ追加。
        if (request.ChartSvgs is { Count: > 3 })
        {
            // Index 3 is the fourth SVG; AddFlyingStarMapPage repeats this check, so it adds no
            // page if called with fewer images.
            descriptors.Add(new(
                "flying-star-map",
                c => AddFlyingStarMapPage(c, request, ctx)));
        }

        // 四化完全ガイド（生年／大限／自化の3層）
        if (request.SummaryLines.Any(l => l.Group is "四化完全ガイド｜生年四化" or "四化完全ガイド｜大限四化" or "四化完全ガイド｜自化"))
        {
            // Any one of the three layer groups is enough to add the page; layers without rows
            // show a placeholder line instead of a table.
            descriptors.Add(new(
                "sihua-complete-guide",
                c => AddSihuaCompleteGuidePage(c, request, ctx)));
        }

        // 領域リーディング：十二宮を6つの人生領域へ再構成した読み
        if (request.SummaryLines.Any(l => l.Group == "領域リーディング"))
        {
            // Uses the generic grouped-table page with the single group name used in the condition
            // above.
            descriptors.Add(new(
                "domain-reading",
                c => PdfReportComponents.AddGroupTablePage(c, ctx, "領域リーディング", "十二宮を6つの人生領域（自己・家族・仕事・財・健康・対人）へ再構成して読み解く（プロプレミアム）", request.SummaryLines, "領域リーディング")));
        }
    }

    /// <summary>標準・一生の鑑定書：生年四化・自化・飛化を十二宮の円環1枚にまとめた四化飛星マップのページ。</summary>
    private static void AddFlyingStarMapPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        // The check repeats the caller's condition so that fewer than four SVGs never cause an
        // index error.
        if (svgs is null || svgs.Count <= 3) return;
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "四化飛星マップ（十二宮の円環）", "生年四化・自化・飛化（化出）を1枚にまとめた独自の可視化");

                // The map is centred at a fixed width of 360 points inside a framed washi panel.
                column.Item().PaddingTop(8).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .AlignCenter().Width(360).Svg(svgs[3]);
                column.Item().PaddingTop(10)
                    .Text("弦の色：化禄＝緑／化権＝橙／化科＝青／化忌＝赤（飛化＝化出）。宮の脇の太字＝生年四化、宮の下の小さな文字＝自化。")
                    .FontSize(9.3f).FontColor(p.Ink);
                column.Item().PaddingTop(6)
                    .Text("※ 本図は独自の可視化であり、特定の流派の図法ではありません。図中のデータはすべて命盤の既存の計算結果（生年四化・自化・飛化）をそのまま用いています。")
                    .FontSize(9f).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>「四化完全ガイド」ページ：生年四化・大限四化・自化の3層を並べて整理する。</summary>
    private static void AddSihuaCompleteGuidePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "四化完全ガイド",
                    "生年四化・大限四化・自化の3層を、化禄・化権・化科・化忌ごとに整理");
                column.Item().PaddingTop(6)
                    .Text("同じ「化禄」「化忌」などの四化でも、生まれ持った生年四化、10年ごとに巡る大限四化、宮そのものが持つ自化と、時間の層によって働く場面が異なります。ここでは3層を並べて確認できます。")
                    .FontSize(9.6f).LineHeight(1.6f).FontColor(p.Ink);

                // The three layers are always drawn in this fixed order, each filtered by its own
                // group name.
                AddSihuaGuideSection(column, ctx, "生年四化（第1層）", "生まれ持った四化。命盤全体を通して働く土台です。", lines, "四化完全ガイド｜生年四化");
                AddSihuaGuideSection(column, ctx, "大限四化（第2層）", "大限（10年運）ごとに巡る四化。その10年間で強まる作用です。", lines, "四化完全ガイド｜大限四化");
                AddSihuaGuideSection(column, ctx, "自化（第3層）", "宮そのものの宮干が生む四化が、同じ宮に返る技法（飛星派・欽天四化派）。", lines, "四化完全ガイド｜自化");
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>四化完全ガイドの一層分の見出しと表。</summary>
    private static void AddSihuaGuideSection(ColumnDescriptor column, PdfReportContext ctx, string title, string subtitle, IReadOnlyList<ReadingLineDto> allLines, string group)
    {
        var p = ctx.Palette;
        // An exact group match; rows keep the order they have in SummaryLines.
        var rows = allLines.Where(l => l.Group == group).ToList();
        column.Item().PaddingTop(16).Text(title).FontSize(12).SemiBold().FontColor(p.Navy);
        column.Item().PaddingTop(2).Text(subtitle).FontSize(9).FontColor(p.SubInk);
        // An empty layer still shows its title and subtitle, followed by a placeholder line in
        // place of the table.
        if (rows.Count == 0)
        {
            column.Item().PaddingTop(6).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9);
            return;
        }
        column.Item().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The first two columns have fixed widths of 120 and 140 points; the third takes
                // the remaining width.
                columns.ConstantColumn(120);
                columns.ConstantColumn(140);
                columns.RelativeColumn();
            });
            table.Header(header =>
            {
                foreach (var h in new[] { "項目", "星・宮", "読み" })
                {
                    header.Cell().Background(p.Navy).Padding(4).Text(h).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                }
            });
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Stripes appear only when PremiumInnerPages is set; then rows 1, 3, 5 and so on
                // (zero-based) get the washi background and the rest are white.
                var bg = ctx.PremiumInnerPages && i % 2 == 1 ? p.Washi : "#FFFFFF";
                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(r.Label).FontSize(8.6f);
                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(r.Value).FontSize(8.6f).FontColor(p.Navy);
                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(r.Note).FontSize(8.2f).FontColor(p.Ink);
            }
        });
    }

    /// <summary>鑑定士が入力した独自章（タイトル＋本文）のページ。本文は改行ごとに段落として組む。</summary>
    private static void AddCustomChapterPage(IDocumentContainer container, PdfReportContext ctx, string title, string body)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, title, "鑑定士からのメッセージ");
                // CRLF is turned into LF before splitting on LF, so a body that uses CR alone
                // keeps its breaks inside one paragraph; blank and whitespace-only lines are
                // dropped, so "A\r\n\r\nB" gives two paragraphs, "A" and "B".
                var paragraphs = body.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // When the split leaves nothing, the whole body is printed as a single block.
                if (paragraphs.Length == 0)
                {
                    column.Item().PaddingTop(14).Text(body).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                    return;
                }
                foreach (var paragraph in paragraphs)
                {
                    column.Item().PaddingTop(14).Text(paragraph).FontSize(10.2f).LineHeight(1.62f).FontColor(p.Ink);
                }
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>一生の鑑定書：命盤要約・五行局・起運方向などから見る「一生の見取り図」のページ。</summary>
    private static void AddLifeOverviewPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // Rows are shown in input order as label and value pairs, each followed by its note.
        var rows = request.SummaryLines.Where(l => l.Group == "一生の見取り図").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "一生の見取り図", "命盤要約・五行局・起運方向から見る生涯の土台");
                foreach (var row in rows)
                {
                    column.Item().PaddingTop(12).Row(r =>
                    {
                        r.ConstantItem(90).Text(row.Label).FontSize(10).FontColor(p.SubInk);
                        r.RelativeItem().Text(row.Value).FontSize(11).SemiBold().FontColor(p.Navy);
                    });
                    // A note line is drawn only when the note has visible text.
                    if (!string.IsNullOrWhiteSpace(row.Note))
                    {
                        column.Item().PaddingTop(3).Text(row.Note).FontSize(9.5f).LineHeight(1.6f).FontColor(p.Ink);
                    }
                }

                var svgs = request.ChartSvgs;
                // The flow image is the second SVG and appears only when at least two SVGs exist;
                // the closing note below is always shown.
                if (svgs is { Count: > 1 })
                {
                    column.Item().PaddingTop(18).Text("大限（10年運）の流れ").FontSize(12).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12).Svg(svgs[1]);
                }
                column.Item().PaddingTop(12)
                    .Text("※ このページは次章「大限総覧」「大限各期」で扱う全期間の見取り図です。詳細は各章をご覧ください。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>一生の鑑定書：大限10期の一覧表（宮干支・大限四化つき）のページ。</summary>
    private static void AddDecadeOverviewPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var rows = request.SummaryLines.Where(l => l.Group == "大限総覧").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "大限総覧", "0歳から100歳超までの大限10期の一覧表（宮干支・大限四化つき）");
                // With no overview rows, the heading and closing note still appear, with a
                // placeholder in place of the table.
                if (rows.Count == 0)
                {
                    column.Item().PaddingTop(12).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f);
                }
                else
                {
                    column.Item().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(40);
                            columns.ConstantColumn(70);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(3);
                        });
                        table.Header(header =>
                        {
                            foreach (var h in new[] { "期", "年齢", "宮・宮干支", "大限四化" })
                            {
                                header.Cell().Background(p.Navy).Padding(5).Text(h).FontColor(Colors.White).FontSize(9.5f).SemiBold();
                            }
                        });
                        // The period number comes from the row position, not from the data, so the
                        // third row is labelled 第3期; rows must therefore arrive in period order.
                        for (var i = 0; i < rows.Count; i++)
                        {
                            var r = rows[i];
                            var bg = ctx.PremiumInnerPages && i % 2 == 1 ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text($"第{i + 1}期").FontSize(9.3f);
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(r.Label).FontSize(9.3f);
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(r.Value).FontSize(9.3f).SemiBold();
                            table.Cell().Background(bg).BorderBottom(1).BorderColor(p.Line).Padding(5).Text(r.Note).FontSize(9f).FontColor(p.Navy);
                        }
                    });
                }
                column.Item().PaddingTop(12)
                    .Text("※ 大限（10年運）は命宮を起点に、五行局数の歳から巡ります。境界年齢・四化の算法は流派差があります（本ソフトの採用流派）。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    /// <summary>一生の鑑定書：大限各期を1期1ページで展開する（主星と廟旺・十二長生／博士十二神・大限四化・三方四正・期内の流年表）。</summary>
    private static void AddDecadePeriodPages(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        // The basic rows decide how many pages are drawn: one page for each row, and other groups
        // add no pages of their own.
        var basics = lines.Where(l => l.Group == "大限各期基本").ToList();
        var stages = lines.Where(l => l.Group == "大限各期十二長生博士").ToList();
        var sihuaLines = lines.Where(l => l.Group == "大限各期四化").ToList();
        var triangleLines = lines.Where(l => l.Group == "大限各期三方四正").ToList();
        var annualLines = lines.Where(l => l.Group == "大限各期流年").ToList();
        var p = ctx.Palette;

        for (var i = 0; i < basics.Count; i++)
        {
            var basic = basics[i];
            var rangeLabel = basic.Label;
            // The stage row is paired by index, not by label; if there are fewer stage rows than
            // basic rows, the later periods simply omit that line.
            var stage = i < stages.Count ? stages[i] : null;
            var prefix = rangeLabel + "｜";
            // Rows are matched by the prefix "label｜". Because the prefix ends with the separator,
            // a label such as "1-10" does not match rows of "1-100". For example, a row labelled
            // "L｜化禄" belongs to the period labelled "L".
            var sihuaForPeriod = sihuaLines.Where(r => r.Label.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            var triangleForPeriod = triangleLines.Where(r => r.Label.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            var annualForPeriod = annualLines.Where(r => r.Label.StartsWith(prefix, StringComparison.Ordinal)).ToList();

            container.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(column =>
                {
                    PdfReportComponents.AddHeading(column, ctx, $"大限各期　第{i + 1}期（{rangeLabel}）", basic.Value);

                    column.Item().PaddingTop(10).Text("主星と廟旺").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                        .Text(basic.Note).FontSize(10).LineHeight(1.6f).FontColor(p.Ink);

                    // The stage line joins Value and Note with a slash and is skipped when no
                    // stage row was paired.
                    if (stage is not null)
                    {
                        column.Item().PaddingTop(14).Row(row =>
                        {
                            row.ConstantItem(140).Text("十二長生／博士十二神").FontSize(9.5f).FontColor(p.SubInk);
                            row.RelativeItem().Text(stage.Value + "／" + stage.Note).FontSize(10.5f).SemiBold().FontColor(p.Navy);
                        });
                    }

                    // Unlike the triangle and annual sections, an empty four-transformation
                    // section prints an explicit "none in this period" line.
                    if (sihuaForPeriod.Count > 0)
                    {
                        column.Item().PaddingTop(14).Text("大限四化の読み").FontSize(11).SemiBold().FontColor(p.Navy);
                        foreach (var sihua in sihuaForPeriod)
                        {
                            column.Item().PaddingTop(5).Row(row =>
                            {
                                row.ConstantItem(90).Text(StripPeriodPrefix(sihua.Label)).FontSize(9.5f).SemiBold().FontColor(p.Enji);
                                row.RelativeItem().Text(sihua.Value).FontSize(9.5f).FontColor(p.Ink);
                            });
                            column.Item().PaddingTop(2).Text(sihua.Note).FontSize(9).LineHeight(1.5f).FontColor(p.Ink);
                        }
                    }
                    else
                    {
                        column.Item().PaddingTop(14).Text("大限四化：この期にはありません。").FontSize(9.5f).FontColor(p.SubInk);
                    }

                    if (triangleForPeriod.Count > 0)
                    {
                        column.Item().PaddingTop(14).Text("三方四正の重ね読み").FontSize(11).SemiBold().FontColor(p.Navy);
                        foreach (var triangle in triangleForPeriod)
                        {
                            column.Item().PaddingTop(5).Row(row =>
                            {
                                row.ConstantItem(70).Text(StripPeriodPrefix(triangle.Label)).FontSize(9.3f).FontColor(p.SubInk);
                                row.RelativeItem().Text(triangle.Value).FontSize(9.5f).SemiBold().FontColor(p.Navy);
                                row.RelativeItem(2).Text(triangle.Note).FontSize(9).FontColor(p.Ink);
                            });
                        }
                    }

                    // The table is drawn only when the period has annual rows; the year column
                    // shows the label with its period prefix removed.
                    if (annualForPeriod.Count > 0)
                    {
                        column.Item().PaddingTop(14).Text("期内の流年表").FontSize(11).SemiBold().FontColor(p.Navy);
                        column.Item().PaddingTop(5).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(96);
                                columns.ConstantColumn(80);
                                columns.RelativeColumn();
                            });
                            table.Header(header =>
                            {
                                foreach (var h in new[] { "年", "宮", "流年四化" })
                                {
                                    header.Cell().Background(p.Navy).Padding(4).Text(h).FontColor(Colors.White).FontSize(8.6f).SemiBold();
                                }
                            });
                            for (var index = 0; index < annualForPeriod.Count; index++)
                            {
                                var r = annualForPeriod[index];
                                var yearLabel = StripPeriodPrefix(r.Label);
                                // Here the stripes always alternate, whatever the value of
                                // PremiumInnerPages.
                                var bg = index % 2 == 1 ? p.Washi : "#FFFFFF";
                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(yearLabel).FontSize(8.6f);
                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(r.Value).FontSize(8.6f).FontColor(p.Navy);
                                table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(r.Note).FontSize(8.3f).FontColor(p.SubInk);
                            }
                        });
                    }

                    // The profile disclaimer closes every period page.
                    column.Item().PaddingTop(14).Text(ctx.Profile.Disclaimer).FontSize(8.2f).FontColor(p.SubInk);
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        }
    }

    /// <summary>「期ラベル｜項目」形式のラベルから期ラベル部分を取り除く。区切りが無ければそのまま返す。</summary>
    private static string StripPeriodPrefix(string label)
    {
        // Splits at the first full-width bar only, so "A｜B｜C" becomes "B｜C", "L｜化禄" becomes "化禄",
        // and a label without the bar comes back unchanged.
        var separatorIndex = label.IndexOf('｜');
        if (separatorIndex < 0)
        {
            return label;
        }
        return label.Substring(separatorIndex + 1);
    }

    /// <summary>一生の鑑定書：当年の流月表を例に、流月・流日の使い方を示すページ。</summary>
    private static void AddMonthlyDailyGuidePage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var rows = request.SummaryLines.Where(l => l.Group == "流月流日の使い方").ToList();
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "流月・流日の使い方", "当年の流月表を例に、大限・流年からさらに絞り込む読み方");

                // Only the first row labelled exactly 考え方 becomes the concept box, with Value and
                // Note on separate lines.
                var concept = rows.FirstOrDefault(r => r.Label == "考え方");
                if (concept is not null)
                {
                    column.Item().PaddingTop(10).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                        .Text(concept.Value + "\n" + concept.Note).FontSize(10).LineHeight(1.6f).FontColor(p.Ink);
                }

                // Every row not labelled 考え方 becomes a month row, so any extra concept rows appear
                // neither in the box nor in the table.
                var monthRows = rows.Where(r => r.Label != "考え方").ToList();
                if (monthRows.Count > 0)
                {
                    column.Item().PaddingTop(16).Text("当年の流月表（例）").FontSize(11).SemiBold().FontColor(p.Navy);
                    column.Item().PaddingTop(6).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(90);
                            columns.ConstantColumn(90);
                            columns.RelativeColumn();
                        });
                        table.Header(header =>
                        {
                            foreach (var h in new[] { "月", "宮", "流月四化" })
                            {
                                header.Cell().Background(p.Navy).Padding(4).Text(h).FontColor(Colors.White).FontSize(8.8f).SemiBold();
                            }
                        });
                        for (var i = 0; i < monthRows.Count; i++)
                        {
                            var r = monthRows[i];
                            var bg = i % 2 == 1 ? p.Washi : "#FFFFFF";
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(r.Label).FontSize(8.8f);
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(r.Value).FontSize(8.8f).FontColor(p.Navy);
                            table.Cell().Background(bg).BorderBottom(0.7f).BorderColor(p.Line).Padding(4).Text(r.Note).FontSize(8.5f).FontColor(p.SubInk);
                        }
                    });
                }

                column.Item().PaddingTop(12)
                    .Text("※ 流日（日ごとの運勢）は本アプリの「大限・流年」画面で任意の年月を指定するとご覧いただけます。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static QuestPDF.Fluent.Document BuildSummary(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return QuestPDF.Fluent.Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "要約版　鑑定書");
            // One table merges many groups, giving a condensed chart summary in place of the
            // separate standard chapters.
            PdfReportComponents.AddGroupTablePage(container, ctx, "命盤の要点", "命宮・身宮・五行局・主星と生年四化", lines, "命盤", "命身宮", "五行局", "十二宮", "宮", "四化", "生年四化");
            // The keyword array is passed to AddReadingNarrativePages together with the reading
            // text; the closing page below uses the standard heading.
            PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "本質と活かし方", "あなたの軸となる性質と運気の指針",
                new[] { CompatibilitySummaryHeading, "命宮", "身宮", "性格", "才能", "開運" });
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    private static QuestPDF.Fluent.Document BuildAnnualFortune(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return QuestPDF.Fluent.Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "流年運勢レポート");
            // Uses a fixed page order: basic info, decades table, annual and monthly table,
            // narrative, then the day calendar, which is skipped when the request has no calendar
            // SVG.
            AddBasicInfoPage(container, request, ctx);
            PdfReportComponents.AddGroupTablePage(container, ctx, "大限（10年運）", "10年ごとに巡る宮と運勢の流れ", lines, "大限");
            PdfReportComponents.AddGroupTablePage(container, ctx, "流年（年運・月運）", "年・月ごとに巡る宮と流年四化", lines, "流年", "年運", "月運");
            PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "運勢の読み解き", "時の流れに沿った運気の指針",
                new[] { "大限", "流年", "今年の運勢", "いまの10年", "年運", "開運" });
            AddDayCalendarPage(container, request, ctx);
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, SummaryHeading);
        });
    }

    private static QuestPDF.Fluent.Document BuildCompatibility(ReportExportRequest request, PdfReportContext ctx)
    {
        var lines = request.SummaryLines;
        return QuestPDF.Fluent.Document.Create(container =>
        {
            AddCoverPage(container, request, ctx, "相性鑑定書");
            PdfReportComponents.AddGroupTablePage(container, ctx, "二人の命盤", "それぞれの命宮・主星と四化の対照", lines, "命盤", "命身宮", "十二宮", "宮", "四化", "相性");
            // Uses only the first SVG, as the score comparison, and adds no page when no SVG is
            // supplied.
            AddCompatibilityChartPage(container, request, ctx);
            PdfReportComponents.AddReadingNarrativePages(container, ctx, request.ReadingText, "相性の読み解き", "二つの命盤が織りなす関係性",
                new[] { CompatibilitySummaryHeading, "相性", "命宮", "夫妻宮", "恋愛", "結婚", "つきあい方" });
            // Only this report closes with the compatibility heading; all the others use
            // SummaryHeading.
            PdfReportComponents.AddClosingPage(container, ctx, request.ReadingText, CompatibilitySummaryHeading);
        });
    }

    private static void AddCoverPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx, string subtitle)
    {
        // Every report kind shares these cover texts; only the subtitle differs between builders.
        PdfReportComponents.AddClassicCoverPage(
            container, ctx, request.CustomerName, request.Theme, request.RuleSetName,
            new PdfReportComponents.ClassicCoverContent(
                "紫　微　斗　数　鑑　定　書",
                "―　命盤が照らす、あなたの本質と運気　―",
                "紫",
                subtitle,
                "本書は紫微斗数に基づく鑑定の参考資料です。"),
            null);
    }

    private static void AddBasicInfoPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "基本情報と計算条件", null);
                column.Item().PaddingTop(14).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", request.CustomerName + " 様");
                    PdfReportComponents.AddKeyValueRow(table, ctx, "鑑定テーマ", request.Theme);
                    PdfReportComponents.AddKeyValueRow(table, ctx, "使用流派", request.RuleSetName);
                    // The old-calendar birth row appears only when that text is present; all other
                    // rows are always written.
                    if (!string.IsNullOrWhiteSpace(request.BirthOldCalendar))
                    {
                        PdfReportComponents.AddKeyValueRow(table, ctx, "生年月日（旧暦）", request.BirthOldCalendar);
                    }
                    PdfReportComponents.AddKeyValueRow(table, ctx, "暦の基準", "旧暦（農暦）変換・出生時刻から時辰を確定（JST基準）");
                    // The creation date is read from the local clock at build time, so a preview
                    // and an export made on different days show different dates.
                    PdfReportComponents.AddKeyValueRow(table, ctx, "作成日", DateTime.Now.ToString("yyyy年M月d日"));
                });
                column.Item().PaddingTop(20).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(12)
                    .Text("紫微斗数は、生年月日と出生時刻を旧暦（農暦）へ換算し、十二宮に紫微星をはじめとする諸星を安置して命盤を立てる東洋の運命学です。命宮・身宮・五行局・生年四化・大限・流年などから、性質と運気の流れを読み解きます。星の安置法・四化・大限の起こし方は流派により異なるため、本書では上記の流派設定（参考値）で計算しています。")
                    .FontSize(10.5f).LineHeight(1.5f);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        // With no SVGs the chart chapter adds no page at all, even when the layout enables it.
        if (svgs is null || svgs.Count <= 0) return;
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "命盤（十二宮）", "命宮を起点とした十二宮と諸星の配置");
                column.Item().PaddingTop(8).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10)
                    .AlignCenter().Width(404).Svg(svgs[0]);

                // The second image fills the row by itself when only two SVGs exist; with a third,
                // that image takes two shares of the width against one, after a 12-point gap.
                if (svgs.Count > 1)
                {
                    column.Item().PaddingTop(10).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("生年四化").FontSize(11).SemiBold().FontColor(p.Navy);
                            col.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8).Svg(svgs[1]);
                        });
                        if (svgs.Count > 2)
                        {
                            row.ConstantItem(12);
                            row.RelativeItem(2).Column(col =>
                            {
                                col.Item().Text("大限の流れ").FontSize(11).SemiBold().FontColor(p.Navy);
                                col.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(8).Svg(svgs[2]);
                            });
                        }
                    });
                }

                column.Item().PaddingTop(10)
                    .Text("※ 図は命盤から自動生成したものです。星の安置・廟旺・四化は流派により異なります（参考値）。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddCompatibilityChartPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        var svgs = request.ChartSvgs;
        // Only the first SVG is read here; any further SVGs are not shown on this page.
        if (svgs is null || svgs.Count <= 0) return;
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "相性の図版", "テーマ別スコアの対照");
                column.Item().Text("テーマ別スコア比較").FontSize(11).SemiBold().FontColor(p.Navy);
                column.Item().PaddingTop(4).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Svg(svgs[0]);
                column.Item().PaddingTop(10)
                    .Text("※ スコアは命盤同士の関係から算出した傾向値であり、優劣や断定を示すものではありません。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }

    private static void AddDayCalendarPage(IDocumentContainer container, ReportExportRequest request, PdfReportContext ctx)
    {
        // The page is skipped when the calendar SVG is missing or blank; the heading falls back to
        // a generic subtitle when no title is given.
        if (string.IsNullOrWhiteSpace(request.DayCalendarSvg)) return;
        var p = ctx.Palette;

        container.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                PdfReportComponents.AddHeading(column, ctx, "日運カレンダー", request.DayCalendarTitle ?? "各日の運気の目安");
                column.Item().PaddingTop(12).Background(p.Washi).Border(1).BorderColor(p.Line).Padding(10).Svg(request.DayCalendarSvg);
                column.Item().PaddingTop(10).Row(row =>
                {
                    // The legend colours are fixed hex values, not palette entries, so they stay
                    // the same under every design theme.
                    row.AutoItem().Text("◎ 最良").FontSize(9.5f).FontColor("#1F9D57");
                    row.ConstantItem(16);
                    row.AutoItem().Text("○ 良").FontSize(9.5f).FontColor("#2F77C7");
                    row.ConstantItem(16);
                    row.AutoItem().Text("△ 要注意").FontSize(9.5f).FontColor("#D8943B");
                    row.ConstantItem(16);
                    row.AutoItem().Text("・ 平").FontSize(9.5f).FontColor("#6B7280");
                });
                column.Item().PaddingTop(8)
                    .Text("※ ご本人の命盤（命宮・大限・流年四化）と各日の干支の関係から算出した個人化の目安です（紫微斗数の枠内。暦注・方位は含みません）。")
                    .FontSize(9).FontColor(p.Navy);
            });
            PdfReportComponents.AddFooter(page, ctx);
        });
    }
}
