/*
 * Chart star with its category, brightness and transformation.
 */
namespace ZiweiPro.Core.Domain;

public sealed record Star(
    string Name,
    string Category,
    StarBrightness Brightness = StarBrightness.Unknown,
    SihuaKind Transformation = SihuaKind.None)
{
    /// <summary>
    /// A transformed star appends, in brackets, the second character of its transformation's enum
    /// member name.
    /// </summary>
    public string Label => Transformation == SihuaKind.None ? Name : $"{Name}[{Transformation.ToString()[1]}]";
}
