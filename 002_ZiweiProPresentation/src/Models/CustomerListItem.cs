/*
 * Immutable client list row; birth time is nullable for clients without a known time.
 */
using System;

namespace ZiweiPro.Presentation.Models;

public sealed record CustomerListItem(
    string CustomerId,
    string DisplayName,
    string Kana,
    DateOnly BirthDate,
    TimeOnly? BirthTime,
    string GenderLabel,
    string LastReading);
