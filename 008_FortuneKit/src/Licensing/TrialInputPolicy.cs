/*
 * The birth-date window of the trial: an unactivated copy reads only charts for birth dates from
 * WindowStart to WindowEnd, both included. DefaultDate (the sample birth date) lies inside it.
 * OutOfRangeMessage is the status text for a refused date; RangeNotice follows the trial notice.
 */
using System.Globalization;

namespace FortuneKit.Licensing;

public static class TrialInputPolicy
{
    public static readonly DateOnly WindowStart = new(1980, 1, 1);

    public static readonly DateOnly WindowEnd = new(1989, 12, 31);

    public static readonly DateOnly DefaultDate = new(1985, 6, 15);

    public static readonly string RangeNotice =
        $"体験版で鑑定できる生年月日は {Format(WindowStart)}〜{Format(WindowEnd)} です。";

    public static readonly string OutOfRangeMessage =
        $"体験版では {Format(WindowStart)}〜{Format(WindowEnd)} 生まれの方のみ鑑定できます。製品版ではすべての生年月日を鑑定できます。";

    public static bool IsAllowed(DateOnly date) => date >= WindowStart && date <= WindowEnd;

    private static string Format(DateOnly date) => date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
}
