/*
 * The practitioner's branding printed on every report and card: the brand (shop) name, the
 * practitioner's name and contact, the accent colour (#RRGGBB), a one-character mark and the
 * disclaimer closing each report. Each product passes its own default (ZiweiBranding.DefaultProfile).
 */
namespace FortuneKit.Application.Operations;

public sealed record PractitionerProfile(
    string Brand,
    string PractitionerName,
    string Contact,
    string AccentColorHex,
    string Mark,
    string Disclaimer);
