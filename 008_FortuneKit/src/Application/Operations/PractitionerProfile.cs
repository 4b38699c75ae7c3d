/*
 * The practitioner's branding printed on reports and cards: brand name, practitioner name, contact
 * line, accent colour (hex and its name) and the disclaimer shown under every reading.
 */
namespace FortuneKit.Application.Operations;

public sealed record PractitionerProfile(
    string Brand,
    string PractitionerName,
    string Contact,
    string AccentColorHex,
    string AccentColorName,
    string Disclaimer);
