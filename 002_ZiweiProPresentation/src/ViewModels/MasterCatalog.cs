/*
 * Supplies fixed reference data for the catalog and help screens. BuildMasterRows returns 35
 * MasterRow entries in a fixed order: 14 main stars, 12 palaces, 4 transformations, then 5 element
 * patterns. Each row carries a category label as its first value. Glossary and Faq are static
 * readonly lists built once and shared by every caller. Each Faq entry ties one fixed answer to an
 * array of keywords, so the same entry always yields the same text.
 */
namespace ZiweiPro.Presentation.ViewModels;

public static class MasterCatalog
{
    /// <summary>
    /// Each call allocates a new list, so rows handed to one caller are never shared with another;
    /// the total is 14 + 12 + 4 + 5 = 35 rows.
    /// </summary>
    public static IReadOnlyList<MasterRow> BuildMasterRows()
    {
        var rows = new List<MasterRow>();
        // starNames and keywords are parallel arrays. Index i of one pairs with index i of the
        // other, so index 0 gives 紫微 with 帝王・統率.
        string[] starNames =
        [
            "紫微", "天機", "太陽", "武曲", "天同", "廉貞", "天府", "太陰", "貪狼", "巨門", "天相", "天梁", "七殺", "破軍"
        ];
        string[] keywords =
        [
            "帝王・統率", "知恵・企画", "光・公明", "実行・財", "和合・享楽", "情熱・変革",
            "財庫・安定", "繊細・蓄財", "欲望・社交", "弁舌・是非", "補佐・調和", "庇護・年長",
            "孤高・開拓", "改革・破壊"
        ];
        // The bound comes from starNames only, so if keywords had fewer than 14 entries the loop
        // would throw IndexOutOfRangeException.
        for (var i = 0; i < starNames.Length; i++)
        {
            // Every star row gets the same text in its fourth value.
            rows.Add(new MasterRow("十四主星", starNames[i], keywords[i], "通俗要約（要監修）"));
        }
        string[] palaceNames =
        [
            "命宮", "兄弟宮", "夫妻宮", "子女宮", "財帛宮", "疾厄宮", "遷移宮", "交友宮", "官禄宮", "田宅宮",
            "福徳宮", "父母宮"
        ];
        // Parallel to palaceNames by index: entry 0 describes 命宮 and entry 11 describes 父母宮. Both
        // arrays must stay at 12 entries.
        string[] palaceTrend =
        [
            "本質・基本性格", "兄弟姉妹・協力者", "配偶者・恋愛", "子供・部下・創造", "金銭・収入", "健康・体質",
            "外出・対人環境", "友人・同僚（奴僕）", "仕事・地位（事業）", "家庭・不動産", "精神・楽しみ", "両親・目上"
        ];
        for (var i = 0; i < palaceNames.Length; i++)
        {
            // Palace rows leave the fourth value as an empty string rather than null.
            rows.Add(new MasterRow("十二宮", palaceNames[i], palaceTrend[i], ""));
        }
        // Three transformations are marked 吉 in the fourth value, and only 化忌 is marked 注意.
        rows.Add(new MasterRow("四化", "化禄", "財・縁・楽しみ", "吉"));
        rows.Add(new MasterRow("四化", "化権", "権力・主導権", "吉"));
        rows.Add(new MasterRow("四化", "化科", "名声・信用・学問", "吉"));
        rows.Add(new MasterRow("四化", "化忌", "停滞・執着・課題", "注意"));
        // The third value repeats the number in each pattern's name, so 水二局 carries 局数2 and 火六局
        // carries 局数6.
        rows.Add(new MasterRow("五行局", "水二局", "局数2", "納音による"));
        rows.Add(new MasterRow("五行局", "木三局", "局数3", "納音による"));
        rows.Add(new MasterRow("五行局", "金四局", "局数4", "納音による"));
        rows.Add(new MasterRow("五行局", "土五局", "局数5", "納音による"));
        rows.Add(new MasterRow("五行局", "火六局", "局数6", "納音による"));
        return rows;
    }

    /// <summary>用語の説明（用語解説ページ用）。</summary>
    public static readonly IReadOnlyList<GlossaryEntry> Glossary =
    [
        new GlossaryEntry("紫微斗数", "生年月日と出生時刻から命盤（十二宮に星を配した図）を立て、運命の傾向を読む中国伝統の占術。「東洋の星占い」とも呼ばれる"),
        new GlossaryEntry("命盤", "十二宮を方陣に並べ、十四主星・輔星・煞星・四化を配した図。紫微斗数の鑑定の土台"),
        new GlossaryEntry("命宮", "その人の本質・基本性格を表す最重要の宮。生月と生時から定める"),
        new GlossaryEntry("身宮", "後天的な努力で現れる側面を表す宮。命宮と同じ位置になることもある"),
        new GlossaryEntry("十二宮", "命宮・兄弟宮・夫妻宮・子女宮・財帛宮・疾厄宮・遷移宮・交友宮・官禄宮・田宅宮・福徳宮・父母宮の12の人生領域"),
        new GlossaryEntry("十四主星", "紫微・天機・太陽・武曲・天同・廉貞・天府・太陰・貪狼・巨門・天相・天梁・七殺・破軍の14の主要な星"),
        new GlossaryEntry("紫微星", "帝王の星。命盤の基準となり、リーダー性・尊厳・統率力を示す。紫微の位置で他の主星の配置が決まる"),
        new GlossaryEntry("天府星", "財庫の星。安定・蓄財・包容力を示す。紫微と並ぶもう一つの基準星"),
        new GlossaryEntry("輔星・煞星", "主星を補佐する左輔・右弼・文昌・文曲などの輔星と、擎羊・陀羅・火星・鈴星などの煞星(さっせい)"),
        new GlossaryEntry("四化", "生年干から導く化禄・化権・化科・化忌の4つの変化。星に吉凶の働きを加える紫微斗数の核心技法"),
        new GlossaryEntry("化禄", "財・縁・楽しみを呼ぶ吉の化。その星の良い面が広がる"),
        new GlossaryEntry("化権", "権力・主導権・実行力を強める化。物事を動かす力が増す"),
        new GlossaryEntry("化科", "名声・信用・学問の化。評価や助けを得やすくなる"),
        new GlossaryEntry("化忌", "停滞・執着・課題の化。その星の領域に注意やこだわりが生じる"),
        new GlossaryEntry("廟旺利陥", "星の強弱を表す段階（廟・旺・得・利・平・不・陥）。強い宮ほど星の働きが大きい。本ソフトは強/中/弱の3段階に縮約して表示"),
        new GlossaryEntry("五行局", "命宮の納音から定まる水二局・木三局・金四局・土五局・火六局のいずれか。紫微の安星と大限の起算に使う"),
        new GlossaryEntry("大限", "10年ごとに巡る運勢の区切り。五行局の数から起算し、命盤の宮を順行または逆行で巡る"),
        new GlossaryEntry("流年", "その年の干支による1年の運気。流年の宮と流年四化で年ごとの傾向を読む"),
        new GlossaryEntry("時辰", "1日を2時間ずつ12に分けた区切り（子の刻・丑の刻…）。出生時刻から命宮・身宮を立てるため紫微斗数では必須"),
        new GlossaryEntry("旧正月", "旧暦の正月初一。多くの流派で年干支の境界とする（本ソフトの既定）。立春を境界とする流派もある"),
        new GlossaryEntry("真太陽時", "出生地の経度と均時差で標準時を補正した実際の太陽の時刻。時辰の境界付近で結果が変わることがある"),
        new GlossaryEntry("飛星派", "庚干の四化を化科=太陰・化忌=天同とする流派（本ソフトの既定）。中州派・王亭之系・北派で割れる"),
    ];

    /// <summary>よくある質問と回答（「同じこと」を尋ねれば同じ回答になる、の実体）。</summary>
    public static readonly IReadOnlyList<(string[] Keywords, string Answer)> Faq =
    [
        (new[] { "鑑定", "手順", "やり方", "始め", "入力", "実行", "生年月日", "出生時刻", "時刻", "性別" },
            "鑑定の手順: 左メニュー「鑑定実行」で氏名・生年月日・出生時刻（必須）・性別・鑑定テーマを入力し、「この内容で鑑定実行」を押します。紫微斗数は出生時刻で命宮・身宮を立てるため、時刻が分かると精度が上がります。"),
        (new[] { "命盤", "星", "宮", "見方", "四化", "紫微", "主星" },
            "命盤の見方: 「命盤」画面に十二宮を方陣で表示します。各宮に主星・輔煞星・四化・廟旺・大限年齢域が入り、命宮には「命」、身宮には「身」の印が付きます。宮ごとの詳しい星は「宮別詳細」で確認できます。"),
        (new[] { "大限", "流年", "運勢", "グラフ", "年運", "運気" },
            "運勢の確認: 「大限・流年」画面で10年ごとの大限と、今年からの流年を表・グラフで確認できます。赤＝現在の期間です。"),
        (new[] { "相性", "グループ", "家族", "チーム", "二人" },
            "相性鑑定: ご本人＝鑑定入力、相手を顧客から選び「相性鑑定」を押すと、成立関係・テーマ別スコア・補完/沖・総合所見の4区分で表示します。「グループ相性」タブで家族・チームの総当たりも見られます。"),
        (new[] { "PDF", "保存先", "保存", "出力", "鑑定書", "印刷", "フォルダ", "場所" },
            "PDF鑑定書: 左メニュー「PDF出力」で標準版/要約版/年運/相性を作成します。「作成のたびに保存先を選ぶ」のチェックを外すと既定フォルダへ直接保存され、「保存先を変更」で既定の保存先を設定できます。"),
        (new[] { "AI", "仕上げ", "自然", "文章" },
            "AI文章仕上げ: 「鑑定文」画面の「AI文章仕上げ」で、鑑定文をより自然な日本語へ整えられます。処理はこのPC内で完結し、外部送信はありません。"),
        (new[] { "流派", "ユーザー定義", "計算", "設定", "四化", "境界" },
            "流派の変更: 左下「使用流派」で切り替えます。「流派・マスタ」画面で『ユーザー定義』流派の各項目（年境界・庚干四化・真太陽時など）を選んで保存できます。"),
        (new[] { "バックアップ", "復元" },
            "バックアップ: 「設定」→「バックアップ作成」で顧客データを暗号化して書き出します。保存先はドキュメント\\ZiweiPro\\Backups です。"),
        (new[] { "顧客", "登録", "予約", "売上", "択日" },
            "顧客・予約・売上: 「顧客管理」で顧客を登録、「予約・売上」で予約・売上・択日（吉日カレンダー）を管理できます。"),
        (new[] { "ライセンス", "認証", "製品版", "認証キー", "体験版" },
            "ライセンス認証: 購入時にお渡しするライセンスキーを「手動認証」画面に貼り付けて「認証を実行」すると製品版になります。インターネット接続は不要です。"),
    ];
}
