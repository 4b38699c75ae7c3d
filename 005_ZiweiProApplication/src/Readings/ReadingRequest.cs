/*
 * The intake of one reading: who (name, birth date and time, gender, optional birth longitude),
 * which rule set computes the chart and which theme the reading text focuses on.
 */
using FortuneKit.Domain;

namespace ZiweiPro.Application.Readings;

public sealed record ReadingRequest(
    string DisplayName,
    DateOnly BirthDate,
    TimeOnly BirthTime,
    Gender Gender,
    string RuleSetId,
    string Theme,
    double? BirthLongitudeDegrees);
