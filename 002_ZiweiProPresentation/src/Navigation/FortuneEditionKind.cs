/*
 * Names the product editions. Pro comes first, so it is the default value.
 */
namespace ZiweiPro.Presentation.Navigation;

public enum FortuneEditionKind
{
    Pro,
    Standard,
    Learning,
    Trial,
    Premium,
}
