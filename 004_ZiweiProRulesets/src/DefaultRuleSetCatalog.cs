/*
 * Builds the list of selectable calculation schools and lets one of them, the user-defined entry,
 * take its profile from a JSON file. The constructor fills the list with fixed presets and then
 * asks the optional store for a saved profile, which replaces only the profile of the user-defined
 * entry. The store writes every profile under the same constant ID and display name and restores
 * them on load. A saved profile therefore always lands on that entry, whatever identifiers the
 * file holds. The list is built once per catalog, so a later save is not reflected in an existing
 * catalog instance.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Rulesets;

/// <summary>ユーザー定義流派プロファイルの保存先。</summary>
public interface IUserRuleSetStore
{
    /// <summary>
    /// Returns null when nothing usable is stored, so callers keep their built-in defaults.
    /// </summary>
    CalculationProfile? Load();
    void Save(CalculationProfile profile);
}

/// <summary>IUserRuleSetStore のJSONファイル実装。</summary>
public sealed class JsonUserRuleSetStore : IUserRuleSetStore
{
    /// <summary>
    /// Must equal the user-defined entry's ID in the catalog, because the catalog matches the
    /// loaded profile to that entry by this string.
    /// </summary>
    public const string RuleSetId = "ZIWEI_USER_DEFINED";
    public const string DisplayName = "ユーザー定義";

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, and the enum
    /// converter stores enums as their names, for example Lichun rather than a number. The file
    /// stays readable and survives reordering of enum members.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    /// <summary>
    /// With no path given, the file goes under the per-user local application data folder, in a
    /// ZiweiPro subfolder named user-ruleset.json; tests or callers can pass another path.
    /// </summary>
    public JsonUserRuleSetStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZiweiPro", "user-ruleset.json");
    }

    /// <summary>
    /// 保存済みのユーザー定義を返す。ファイルが無い・壊れている場合はnull。
    /// RuleSetId / DisplayName は常にユーザー定義の定数で上書きする。
    /// </summary>
    public CalculationProfile? Load()
    {
        // Every failure, whether unreadable file, malformed JSON or an unknown enum name, is
        // caught below and turned into null, so a damaged file never stops the catalog from being
        // built.
        try
        {
            if (!File.Exists(_path))
                return null;
            var loaded = JsonSerializer.Deserialize<CalculationProfile>(File.ReadAllText(_path), Options);
            // A file containing the JSON literal null deserializes to null, which is treated the
            // same as no file.
            if (loaded is null)
                return null;
            // The identity fields are overwritten so a hand-edited file with another ID still maps
            // onto the user-defined entry.
            return loaded with { RuleSetId = RuleSetId, DisplayName = DisplayName };
        }
        catch
        {
            return null;
        }
    }

    public void Save(CalculationProfile profile)
    {
        // Normalizing here as well as in Load means the file on disk always carries the constant
        // identity. The caller's record is left unchanged because with makes a copy.
        var normalized = profile with { RuleSetId = RuleSetId, DisplayName = DisplayName };
        // Creates the ZiweiPro folder on first save and does nothing if it already exists. Unlike
        // Load, errors from here or from the write are not caught and reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(normalized, Options));
    }
}

/// <summary>
/// Lookup of schools by ID for screens and for stored charts.
/// </summary>
public interface IRuleSetCatalog
{
    IReadOnlyList<RuleSetDescriptor> GetAll();
    RuleSetDescriptor GetRequired(string ruleSetId);
}

public sealed class DefaultRuleSetCatalog : IRuleSetCatalog
{
    /// <summary>
    /// The order of this list is the order GetAll returns, with the presets first and the
    /// user-defined entry last.
    /// </summary>
    private readonly List<RuleSetDescriptor> _ruleSets;
    private readonly IUserRuleSetStore? _userStore;

    public DefaultRuleSetCatalog(IUserRuleSetStore? userStore = null)
    {
        _userStore = userStore;
        // Every fixed preset sets Editable to false and keeps the same ID in the descriptor and in
        // its profile. The presets differ from the standard one on a single axis each: year
        // boundary, the Geng-stem transformation table, palace naming or school mode. Axes not
        // passed here take the CalculationProfile defaults.
        _ruleSets =
        [
            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_STANDARD",
                DisplayName: "標準（旧正月・飛星派）",
                Category: "標準",
                Editable: false,
                Description: "全軸を調査推奨の既定値にした標準プロファイル。年境界＝旧正月、庚干四化＝飛星派、輔弼化科あり、夜子＝当日、閏月＝前後15日分割、真太陽時補正なし、火鈴＝順行統一、廟旺＝iztro 準拠、宮名＝現代（要監修）。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_STANDARD",
                    DisplayName: "標準（旧正月・飛星派）",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GengSihua: GengSihuaMode.Feixing,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15)),

            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_LICHUN",
                DisplayName: "立春境界版",
                Category: "暦",
                Editable: false,
                Description: "年干支の境界を立春（節気）に切り替えた版。他軸は標準と同じ。四柱推命/算命学プロと暦整合・iztro 参照実装とも一致するが、命盤骨格が旧正月版と変わるため流派選択は要監修。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_LICHUN",
                    DisplayName: "立春境界版",
                    YearBoundary: YearBoundaryMode.Lichun,
                    GengSihua: GengSihuaMode.Feixing,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15)),

            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_ZHONGZHOU",
                DisplayName: "中州派（陸斌兆系）",
                Category: "流派",
                Editable: false,
                Description: "庚干の四化を中州派 陸斌兆伝（化科＝天同・化忌＝太陰）にした版。他軸は標準と同じ。飛星派と化科・化忌が入れ替わるため、四化を読む鑑定では流派差に留意（要監修）。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_ZHONGZHOU",
                    DisplayName: "中州派（陸斌兆系）",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GengSihua: GengSihuaMode.ZhongzhouLu,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15)),

            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_WANGTINGZHI",
                DisplayName: "王亭之系",
                Category: "流派",
                Editable: false,
                Description: "庚干の四化を王亭之系（化科＝天府・化忌＝天同）にした版。他軸は標準と同じ。化科の対象星が他説と異なるため、四化飛星の解釈は流派前提を明示すること（要監修）。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_WANGTINGZHI",
                    DisplayName: "王亭之系",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GengSihua: GengSihuaMode.WangTingzhi,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15)),

            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_NORTH",
                DisplayName: "北派系",
                Category: "流派",
                Editable: false,
                Description: "庚干の四化を北派系（化科＝天同・化忌＝天相）にした版。他軸は標準と同じ。化忌が天相になる点が他説と大きく異なるため、流派差を踏まえて運用すること（要監修）。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_NORTH",
                    DisplayName: "北派系",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GengSihua: GengSihuaMode.North,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15)),

            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_CLASSIC_NAMING",
                DisplayName: "古典名称（奴僕・事業）",
                Category: "表記",
                Editable: false,
                Description: "第8宮・第9宮を古典寄りの名称（奴僕宮・事業宮）で表示する版。計算軸は標準と同じで、宮名の表記だけが変わる。鑑定文での宮名は流派・流儀に合わせて要確認（要監修）。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_CLASSIC_NAMING",
                    DisplayName: "古典名称（奴僕・事業）",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GengSihua: GengSihuaMode.Feixing,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15,
                    PalaceNaming: PalaceNamingMode.Classic)),

            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_SANHE",
                DisplayName: "三合派（星曜派）",
                Category: "流派",
                Editable: false,
                Description: "星情・三方四正・廟旺で吉凶を読む星曜中心の体系。十四主星＋六吉六煞に加えて雑曜（紅鸞・天喜・天刑・天姚・孤辰・寡宿・天哭・天虚）を併記する。命盤の主星配置は標準と同じで、雑曜が増える。雑曜の安星法は標準的だが参考値（要監修）。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_SANHE",
                    DisplayName: "三合派（星曜派）",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GengSihua: GengSihuaMode.Feixing,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15,
                    School: SchoolMode.SanheStar)),

            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_QINTIAN",
                DisplayName: "欽天四化派",
                Category: "流派",
                Editable: false,
                Description: "四化を最重視し、用いる星は少なめ。男女星の区別・自化（宮干からの自化/飛化）を運用するのが特徴。本ソフトは生年四化までを算出し、自化・飛化・男女星の細論は未実装（要監修）。庚干四化は既定の飛星派表を用いる。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_QINTIAN",
                    DisplayName: "欽天四化派",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GengSihua: GengSihuaMode.Feixing,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15,
                    School: SchoolMode.Qintian)),

            new RuleSetDescriptor(
                RuleSetId: "ZIWEI_USER_DEFINED",
                DisplayName: "ユーザー定義",
                Category: "ユーザー定義",
                Editable: true,
                Description: "各計算条件（年境界・庚干四化・輔弼化科・夜子・閏月・真太陽時・火鈴順逆・廟旺表・宮名）を自分で組み合わせる流派。「流派・マスタ」画面で編集して保存できます。既定は標準と同じ組合せ（要監修）。",
                Profile: new CalculationProfile(
                    RuleSetId: "ZIWEI_USER_DEFINED",
                    DisplayName: "ユーザー定義",
                    YearBoundary: YearBoundaryMode.LunarNewYear,
                    GengSihua: GengSihuaMode.Feixing,
                    FuBiSihua: FuBiSihuaMode.Enabled,
                    NightZi: NightZiMode.SameDay,
                    LeapMonth: LeapMonthMode.Split15)),
        ];
    }

    /// <summary>
    /// Each lookup re-reads the store, so a profile saved while the app runs is used by the next
    /// reading. With no store, or a null result, the user-defined entry keeps the standard-like
    /// defaults written above.
    /// </summary>
    private void ApplySavedUserProfile()
    {
        var saved = _userStore?.Load();
        if (saved is not null)
        {
            // The list literal above always contains this ID, so the index is never -1.
            var index = _ruleSets.FindIndex(r => r.RuleSetId == "ZIWEI_USER_DEFINED");
            // Only Profile is replaced; the descriptor's category, description and Editable flag
            // stay as declared. An unchanged profile leaves the list as it is, so a caller
            // enumerating GetAll while computing charts is not disturbed.
            if (_ruleSets[index].Profile != saved)
                _ruleSets[index] = _ruleSets[index] with { Profile = saved };
        }
    }

    /// <summary>
    /// Returns the list itself rather than a copy.
    /// </summary>
    public IReadOnlyList<RuleSetDescriptor> GetAll()
    {
        ApplySavedUserProfile();
        return _ruleSets;
    }

    public RuleSetDescriptor GetRequired(string ruleSetId)
    {
        ApplySavedUserProfile();
        // String == compares ordinally and case-sensitively, so "ziwei_standard" does not match
        // ZIWEI_STANDARD and falls through to the exception.
        var found = _ruleSets.FirstOrDefault(x => x.RuleSetId == ruleSetId);
        if (found is null)
        {
            // Lists every known ID in the message, in catalog order, so a stale ID stored with a
            // chart is easy to diagnose.
            throw new InvalidOperationException(
                $"指定された流派IDが見つかりません: '{ruleSetId}'。利用可能なID: {string.Join(", ", _ruleSets.Select(r => r.RuleSetId))}");
        }

        return found;
    }
}
