/*
 * Keeps the report layout (chapter toggles and order, custom chapter). Load returns null when
 * nothing usable is saved, meaning the default chapter order.
 */
namespace ZiweiPro.Application.Operations;

public interface IReportLayoutStore
{
    ReportLayoutSettings? Load();

    void Save(ReportLayoutSettings settings);
}
