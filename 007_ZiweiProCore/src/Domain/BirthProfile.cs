/*
 * Immutable birth details for one person, with an optional longitude that defaults to null.
 */
using FortuneKit.Domain;

namespace ZiweiPro.Core.Domain;

public sealed record BirthProfile(
    string DisplayName,
    DateOnly BirthDate,
    TimeOnly BirthTime,
    Gender Gender,
    double? BirthLongitudeDegrees = null);
