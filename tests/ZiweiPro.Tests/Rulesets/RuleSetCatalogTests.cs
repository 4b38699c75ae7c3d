/*
 * The rule-set catalog, the user-defined rule set and what the presets change in a chart.
 */
using FortuneKit.Domain;
using ZiweiPro.Core.Domain;
using ZiweiPro.Core.Services;
using ZiweiPro.Rulesets;
using ZiweiPro.Tests.Core;

namespace ZiweiPro.Tests.Rulesets;

public class RuleSetCatalogTests
{
    [Fact]
    public void Catalog_ListsPresetsThenUserDefined()
    {
        // Built without a store, yet the expected list still ends with the user-defined entry. So
        // the editable slot exists even when nothing has been saved, and it always comes after the
        // presets.
        var cat = new DefaultRuleSetCatalog();
        Assert.Equal(["ZIWEI_STANDARD", "ZIWEI_LICHUN", "ZIWEI_ZHONGZHOU", "ZIWEI_WANGTINGZHI", "ZIWEI_NORTH",
            "ZIWEI_CLASSIC_NAMING", "ZIWEI_SANHE", "ZIWEI_QINTIAN", "ZIWEI_USER_DEFINED"], cat.GetAll().Select(r => r.RuleSetId));
        // Each entry's Id must equal the Id inside its profile, because charts carry only the
        // profile and would otherwise be labelled with a different rule set.
        Assert.All(cat.GetAll(), r => Assert.Equal(r.RuleSetId, r.Profile.RuleSetId));
        Assert.Equal(["ZIWEI_USER_DEFINED"], cat.GetAll().Where(r => r.Editable).Select(r => r.RuleSetId));
        Assert.Equal(YearBoundaryMode.Lichun, cat.GetRequired("ZIWEI_LICHUN").Profile.YearBoundary);
        // Lookup is case-sensitive, and an unknown Id throws InvalidOperationException rather than
        // returning null.
        Assert.Throws<InvalidOperationException>(() => cat.GetRequired("ziwei_standard"));
    }

    [Fact]
    public void UserRuleSet_RoundTripsAndChangesLeapMonthChart()
    {
        // A GUID-named folder that the test never creates. Load must return null there, and the
        // later ReadAllText succeeds only because the store creates the folder on Save.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "user-ruleset.json");
        var store = new JsonUserRuleSetStore(path);
        Assert.Null(store.Load());
        store.Save(ZiweiChartTests.Standard with { LeapMonth = LeapMonthMode.AsCurrent, RuleSetId = "X" });
        // The leap-month mode is written to the JSON by enum name, not by number.
        Assert.Contains("\"AsCurrent\"", File.ReadAllText(path));
        var user = new DefaultRuleSetCatalog(new JsonUserRuleSetStore(path)).GetRequired(JsonUserRuleSetStore.RuleSetId).Profile;
        Assert.Equal(ZiweiChartTests.Standard with { LeapMonth = LeapMonthMode.AsCurrent, RuleSetId = "ZIWEI_USER_DEFINED", DisplayName = "ユーザー定義" }, user);

        // 1987-08-20 10:30 = 閏6月26日 巳時: Split15 places month 7 → 命宮 寅+6−5 = 卯; AsCurrent month 6 → 寅.
        var birth = new BirthProfile("L", new DateOnly(1987, 8, 20), new TimeOnly(10, 30), Gender.Female);
        Assert.Equal(EarthBranch.卯, ZiweiChartTests.Engine.Calculate(birth, ZiweiChartTests.Standard).MingBranch);
        Assert.Equal(EarthBranch.寅, ZiweiChartTests.Engine.Calculate(birth, user).MingBranch);
        // Recursive delete of the whole GUID folder, the JSON file included.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void LichunPreset_ChangesYearStemBetweenLichunAndNewYear()
    {
        // 2021-02-05: after 立春 (辛丑) but before lunar new year 02-12 (庚子): 辛 化禄 巨門, 庚 化禄 太陽.
        var cat = new DefaultRuleSetCatalog();
        var birth = new BirthProfile("Y", new DateOnly(2021, 2, 5), new TimeOnly(12, 0), Gender.Male);
        // The test reads index 0 of BirthTransformations as the 化禄 entry.
        string Lu(string id) => ZiweiChartTests.Engine.Calculate(birth, cat.GetRequired(id).Profile).BirthTransformations[0].StarName;
        // Standard takes its year stem from the lunar new year, so it still gives 庚 here. Lichun
        // switches to 辛.
        Assert.Equal(("太陽", "巨門"), (Lu("ZIWEI_STANDARD"), Lu("ZIWEI_LICHUN")));
    }
}
