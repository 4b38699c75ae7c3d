/*
 * Immutable row that pairs a calendar date with its branch, mark and note text.
 */
using System;

namespace ZiweiPro.Presentation.ViewModels;

public sealed record AuspiciousDayRow(DateOnly Date, string Branch, string Mark, string Note);
