/*
 * The edition of this build. It is a build constant, read everywhere and never assigned at run
 * time; this build is the premium edition.
 */
namespace ZiweiPro.Presentation.Navigation;

public static class AppEdition
{
    public const FortuneEditionKind Kind = FortuneEditionKind.Premium;

    public static bool IsPremium => Kind == FortuneEditionKind.Premium;
}
