/*
 * Contract of the mail-reading PDF: the filled greeting, the drafted body, the closing and the
 * disclaimer for one customer and category.
 */
using FortuneKit.Application.Operations;

namespace ZiweiPro.Application.Operations;

public sealed record MailReadingPdfRequest(
    string CustomerName,
    string CategoryLabel,
    int TargetChars,
    string BodyText,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool IsTrial,
    string? DesignThemeId = null);

public sealed record MailReadingPdfResult(string OutputPath, int PageCount, string Message);

public interface IMailReadingPdfExporter
{
    MailReadingPdfResult Export(MailReadingPdfRequest request);
}
