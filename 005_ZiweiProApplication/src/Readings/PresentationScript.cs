/*
 * Holds the four chapter kinds and the sections of a presentation script, with each chapter's
 * minute budget.
 */
namespace ZiweiPro.Application.Readings;

public enum ScriptChapterKind
{
    CoreChart,
    PalaceReading,
    ThemeDeepDive,
    Summary,
}

public sealed record ScriptSection(string Heading, string Body, string KeyPoint);

public sealed record ScriptChapter(
    ScriptChapterKind Kind,
    string Label,
    int MinutesBudget,
    IReadOnlyList<ScriptSection> Sections);
