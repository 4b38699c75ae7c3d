/*
 * Prepares the content of one preparation sheet for an appointment of the day. A linked customer
 * with a birth date gets a chart computed with the given profile (the follow-up detector's default when none is
 * given): the chart's skeleton, the decade, year and month of the appointment date, the age and
 * the follow-up events of the coming month. Every sheet carries the last session and the last
 * cockpit note when there are any. An appointment whose name matches no customer, or several,
 * gets a sheet with the appointment alone and a line saying why.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Domain;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;

namespace ZiweiPro.Application.Operations;

/// <summary>鑑定準備シート1枚分。Customer が null なら命盤欄は空で、LinkStatus に理由が入る。</summary>
public sealed record PrepSheetInput(
    DateTimeOffset ScheduledAt,
    string CustomerName,
    string Theme,
    string Memo,
    PrepSheetContentBuilder.CustomerLookup? Customer,
    string LinkStatus,
    int? Age,
    string ChartSummary,
    string PeriodLabel,
    IReadOnlyList<ZiweiFollowUpEvent> UpcomingEvents,
    string LastSessionText,
    string LastNoteText);

public sealed record PrepSheetPdfRequest(
    DateOnly TargetDate,
    IReadOnlyList<PrepSheetInput> Sheets,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool IsTrial,
    string? DesignThemeId);

public sealed record PrepSheetPdfResult(string OutputPath, int PageCount, string Message);

public interface IPrepSheetPdfExporter
{
    PrepSheetPdfResult Export(PrepSheetPdfRequest request);
}

public static class PrepSheetContentBuilder
{
    /// <summary>The customer an appointment was linked to; a missing birth time is already 12:00.</summary>
    public sealed record CustomerLookup(string CustomerId, string DisplayName, DateOnly BirthDate, TimeOnly BirthTime, Gender Gender);

    public static PrepSheetInput Build(
        IZiweiCalculationEngine engine,
        AppointmentDto appointment,
        CustomerLookup? customer,
        DateOnly targetDate,
        ReadingSessionDto? lastSession,
        CockpitNoteEntry? lastNote,
        CalculationProfile? calcProfile,
        bool isAmbiguous)
    {
        string linkStatus = customer is not null
            ? (customer.BirthDate == default ? "顧客台帳と照合済み（生年月日が未登録のため命盤は未作成）" : "顧客台帳と照合済み")
            : isAmbiguous ? "同名の顧客が複数登録されています（命盤は未作成）"
            : "顧客台帳に未登録です（命盤は未作成）";
        int? age = null;
        string chartSummary = "", periodLabel = "";
        IReadOnlyList<ZiweiFollowUpEvent> events = [];
        if (customer is not null && customer.BirthDate != default)
        {
            var profile = calcProfile ?? ZiweiFollowUpDetector.DefaultProfile;
            var chart = engine.Calculate(
                new BirthProfile(customer.DisplayName, customer.BirthDate, customer.BirthTime, customer.Gender), profile);
            var cockpit = ZiweiCockpitSnapshotBuilder.Build(engine, chart, targetDate);
            age = cockpit.Age;
            var ming = chart.MingPalace;
            chartSummary = $"命宮 {ZiweiCodes.Kanji(chart.MingBranch)}宮（{(ming.MajorStars.Count == 0 ? "無主星" : string.Join("・", ming.MajorStars.Select(s => s.Name)))}）" +
                $"・五行局 {chart.FiveElementClass}・生年四化 " +
                (chart.BirthTransformations.Count == 0 ? "なし" : string.Join("・", chart.BirthTransformations.Select(t => $"{t.StarName}{t.Kind}")));
            periodLabel = $"大限 {(cockpit.CurrentDecade is null ? "－" : cockpit.CurrentDecade.PalaceName + "（" + ZiweiCodes.Kanji(cockpit.CurrentDecade.Branch) + "）")}・" +
                $"流年 {cockpit.CurrentAnnual.PalaceName}（太歳{ZiweiCodes.Kanji(cockpit.CurrentAnnual.Branch)}）・" +
                $"流月 第{cockpit.CurrentMonthly.Month}月\u3000{cockpit.CurrentMonthly.PalaceName}";
            events = ZiweiFollowUpDetector.Detect(engine, customer.CustomerId, customer.DisplayName,
                customer.BirthDate, customer.BirthTime, customer.Gender, targetDate, 1, profile);
        }
        string sessionText = lastSession is null
            ? "記録なし"
            : $"{lastSession.CreatedAt.ToLocalTime():yyyy/MM/dd}　{lastSession.Theme}（{lastSession.RuleSetId}）";
        string noteText = lastNote is null
            ? "記録なし"
            : $"{lastNote.SavedAt.ToLocalTime():yyyy/MM/dd}　{lastNote.Theme}：{lastNote.Text}";
        return new PrepSheetInput(appointment.ScheduledAt, appointment.CustomerName, appointment.Theme, appointment.Notes,
            customer, linkStatus, age, chartSummary, periodLabel, events, sessionText, noteText);
    }
}
