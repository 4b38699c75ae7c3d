/*
 * One line of the assistant chat: the user's question (IsUser) or the assistant's answer; the
 * welcome text the chat opens with is marked IsWelcome.
 */
namespace FortuneKit.Presentation.Models;

public sealed record ChatMessage(string Text, bool IsUser, bool IsWelcome = false);
