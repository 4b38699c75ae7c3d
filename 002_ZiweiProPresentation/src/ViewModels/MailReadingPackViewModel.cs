/*
 * Backs the mail reading pack: a mail reading of a target length for the current customer. The
 * chosen category (from the intake theme, or picked on the screen) runs the reading again with the
 * category's theme, MailDraftBuilder cuts it to the target length, and the greeting, closing and
 * disclaimer come from the mail templates with {customerName} and {category} filled in. Changing
 * the category or the length redrafts an existing draft. The pack is written as a PDF through
 * IMailReadingPdfExporter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using ZiweiPro.Application.Operations;
using ZiweiPro.Application.Readings;
using ZiweiPro.Core.Domain;
using ZiweiPro.Presentation.Navigation;

namespace ZiweiPro.Presentation.ViewModels;

/// <summary>メール鑑定パック画面。</summary>
public sealed partial class MailReadingPackViewModel : ObservableObject
{
    private const int MinTargetChars = 200;
    private const int MaxTargetChars = 6000;

    private readonly ExecuteReadingUseCase _executeReading;
    private readonly IMailTemplateStore _templateStore;
    private readonly IMailReadingPdfExporter _pdfExporter;
    private ZiweiChart? _chart;
    private ReadingRequest? _request;
    private MailDraft? _draft;
    private string _greeting = "";
    private string _closing = "";
    private string _disclaimer = "";

    public MailReadingPackViewModel(
        ExecuteReadingUseCase executeReading,
        IMailTemplateStore templateStore,
        IMailReadingPdfExporter pdfExporter)
    {
        _executeReading = executeReading;
        _templateStore = templateStore;
        _pdfExporter = pdfExporter;
        SelectedCategory = Categories[0];
    }

    public IReadOnlyList<MailCategory> Categories => MailDraftBuilder.Categories;

    [ObservableProperty]
    public partial MailCategory SelectedCategory { get; set; }

    [ObservableProperty]
    public partial int TargetChars { get; set; } = 1600;

    [ObservableProperty]
    public partial bool HasChart { get; set; }

    [ObservableProperty]
    public partial string CustomerName { get; set; } = "";

    /// <summary>Greeting, body, closing and disclaimer as one mail text, for copying.</summary>
    [ObservableProperty]
    public partial string MailText { get; set; } = "";

    [ObservableProperty]
    public partial string Status { get; set; } = "鑑定を実行すると、メール鑑定の下書きを作成できます。";

    /// <summary>Keeps the inputs and clears the draft; the category follows the intake theme.</summary>
    public void SetChart(ZiweiChart? chart, string customerId, ReadingRequest request)
    {
        _chart = chart;
        _request = request;
        ClearDraft();
        HasChart = chart is not null && AppEdition.IsPremium;
        CustomerName = HasChart ? chart!.Input.DisplayName : "";
        SelectedCategory = MailDraftBuilder.ResolveCategoryFromLoose(request.Theme);
        Status = HasChart
            ? "カテゴリと文字数を選び、「下書きを作成」を押してください。"
            : AppEdition.IsPremium ? "鑑定を実行すると、メール鑑定の下書きを作成できます。" : "メール鑑定パックはプロプレミアム版限定の機能です。";
    }

    partial void OnSelectedCategoryChanged(MailCategory value) => RedraftIfDrafted();

    partial void OnTargetCharsChanged(int value) => RedraftIfDrafted();

    [RelayCommand]
    private void BuildDraft()
    {
        if (!HasChart || _chart is null || _request is null)
        {
            return;
        }
        var category = SelectedCategory;
        var target = Math.Clamp(TargetChars, MinTargetChars, MaxTargetChars);
        // The intake request runs again with the category's theme.
        var input = _chart.Input;
        var request = _request with { Theme = category.ReadingTheme };
        var draft = MailDraftBuilder.Build(_executeReading.Execute(request).ReadingText, category.Id, target);
        var templates = _templateStore.Load();
        string Fill(string? template) =>
            (template ?? "").Replace("{customerName}", input.DisplayName).Replace("{category}", category.Label);
        _greeting = Fill(templates.Greeting);
        _closing = Fill(templates.Closing);
        _disclaimer = Fill(templates.Disclaimer);
        _draft = draft;
        MailText = string.Join("\n\n", _greeting, draft.Text, _closing, _disclaimer);
        var within = draft.CharCount >= draft.LowerBound && draft.CharCount <= draft.UpperBound;
        Status = $"「{category.Label}」の下書き：{draft.CharCount:N0}字（目標 {draft.TargetChars:N0}字・{draft.LowerBound:N0}〜{draft.UpperBound:N0}字{(within ? "の範囲内" : "の範囲外")}）";
    }

    /// <summary>Writes the pack, drafting it first if needed.</summary>
    public void ExportPdf(string outputDirectory, PractitionerProfile? profile, bool isTrial, string? designThemeId)
    {
        if (_draft is null)
        {
            BuildDraft();
        }
        if (_draft is not { } draft || _chart is null)
        {
            Status = "鑑定を実行するとメール鑑定PDFを作成できます。";
            return;
        }
        var result = _pdfExporter.Export(new MailReadingPdfRequest(
            _chart.Input.DisplayName, SelectedCategory.Label, draft.TargetChars, draft.Text,
            _greeting, _closing, _disclaimer, outputDirectory, profile, isTrial, designThemeId));
        Status = string.IsNullOrEmpty(result.OutputPath) ? result.Message : result.Message + "\n" + result.OutputPath;
    }

    private void RedraftIfDrafted()
    {
        if (_draft is not null)
        {
            BuildDraft();
        }
    }

    private void ClearDraft()
    {
        _draft = null;
        _greeting = "";
        _closing = "";
        _disclaimer = "";
        MailText = "";
    }
}
