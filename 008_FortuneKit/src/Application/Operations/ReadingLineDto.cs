/*
 * One row of a reading listing: the group it belongs to (a report section), its label, its value
 * and an optional note.
 */
namespace FortuneKit.Application.Operations;

public sealed record ReadingLineDto(string Group, string Label, string Value, string Note);
