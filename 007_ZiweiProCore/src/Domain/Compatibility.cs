/*
 * Immutable, value-compared records carrying relationship-matching results and per-theme scores
 * with grades.
 */
namespace ZiweiPro.Core.Domain;

public sealed record CompatibilityRelation(string Category, string Relation, string Target, string Note);

public sealed record CompatibilityScoreRow(string Theme, int Score, string Grade, string Point);
