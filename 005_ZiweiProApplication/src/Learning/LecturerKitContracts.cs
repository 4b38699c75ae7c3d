/*
 * Contracts of the lecturer kit: the level, one teaching step, one quiz question, one FAQ entry,
 * and the PDF exporter's request and result. The request carries the subject's birth date and
 * gender only, never a name.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Domain;

namespace ZiweiPro.Application.Learning;

public enum LecturerKitLevel { Beginner, Intermediate }

/// <summary>
/// 手順1つ。IsMasked は本文の個人情報（生年月日時・年齢）を伏せ字（●）に置き換えた手順。
/// </summary>
public sealed record LecturerKitStep(int Number, string Title, string Body, string Point, bool IsMasked);

/// <summary>選択式の小テスト1問。Answer は Choices のいずれか。</summary>
public sealed record LecturerKitQuizItem(int Number, string Question, IReadOnlyList<string> Choices, string Answer, string Explanation);

public sealed record LecturerKitFaqDto(string Question, string Answer);

public sealed record LecturerKitPdfRequest(
    string Title,
    DateOnly BirthDate,
    Gender Gender,
    LecturerKitLevel Level,
    IReadOnlyList<LecturerKitStep> Steps,
    IReadOnlyList<LecturerKitFaqDto> Faqs,
    IReadOnlyList<LecturerKitQuizItem> Quiz,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool IsTrial,
    string? DesignThemeId);

public sealed record LecturerKitPdfResult(string OutputPath, int PageCount, string Message);

public interface ILecturerKitPdfExporter
{
    LecturerKitPdfResult Export(LecturerKitPdfRequest request);
}
