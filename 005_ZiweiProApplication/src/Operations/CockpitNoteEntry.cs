/*
 * Holds one saved cockpit note with its time, theme, elapsed seconds and text.
 */
namespace ZiweiPro.Application.Operations;

public sealed record CockpitNoteEntry(DateTimeOffset SavedAt, string Theme, int ElapsedSeconds, string Text, string EntryId = "");
