namespace ZiweiPro.Presentation.ViewModels;

/// <summary>鑑定メモ履歴の 1 行。DisplayText は「日時（テーマ・経過）＋改行＋本文」の表示用文字列。</summary>
public sealed record CockpitNoteListItem(string EntryId, DateTimeOffset SavedAt, string Theme, int ElapsedSeconds, string Text, string DisplayText);
