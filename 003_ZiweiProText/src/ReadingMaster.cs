/*
 * Maps chart elements to fixed Japanese reading sentences. Star names, palace names, SihuaKind,
 * EarthBranch and StarBrightness values, five-element class labels and life themes each pass
 * through a switch expression or ordered checks and come back as text. Nothing is stored and no
 * call order matters, and every method except FiveElementClass returns a generic fallback sentence
 * instead of throwing on unknown or null input. PalaceMeaning first sends its input through
 * NormalizePalace, and StarForTheme reuses StarEssence for unlisted themes. ToThreeTier and
 * BrightnessTone group the seven brightness levels into the same three bands, so changing one
 * grouping means changing the other.
 */
using ZiweiPro.Core.Domain;

namespace ZiweiPro.Text;

/// <summary>
/// 星の意味・宮ごとの読み方・運勢テーマ別の戦略を一元管理する読み物マスター。
/// ここでは「文章」だけを担当する。
/// </summary>
public static class ReadingMaster
{
    // --- 空宮（本命星不在の宮）の説明 ---

    public const string EmptyPalaceNote =
        "主星が入らない宮は「空宮」と呼び、向かい合う対宮（遷移宮側）の主星を借りて読みます。"
        + "空宮はそのぶん環境や相手の影響を受けやすく、補助星（六吉・六煞）や四化の働きが前面に出ます";

    // --- 星ごとの本質（14主星 ＋ 読み物で扱う補助星）---

    public static string StarEssence(string star) => star switch
    {
        "紫微" =>
            "帝王の星。気品と統率力を備え、人の上に立って場をまとめる尊貴な資質",
        "天機" =>
            "知恵と企画の星。頭の回転が速く、先を読んで段取りを組む参謀の才",
        "太陽" =>
            "光と公益の星。明るく面倒見がよく、表に立って周囲を照らす奉仕の力",
        "武曲" =>
            "財と実行の星。意志が強く決断が速い、現実をかたちにする実務と財の力",
        "天同" =>
            "福と情の星。おだやかで人当たりがよく、和を尊び楽しみを生み出す柔の力",
        "廉貞" =>
            "変革と情念の星。筋を通す気概と多面性を持ち、規律と情熱が同居する強い個性",
        "天府" =>
            "蔵と安定の星。包容力があり堅実で、財や人を蓄え守る令蔵の度量",
        "太陰" =>
            "月と内助の星。繊細で情が深く、陰でこまやかに支え財を貯める静かな力",
        "貪狼" =>
            "欲と多才の星。好奇心と社交性に富み、才芸・縁・欲望を貪欲に広げる華やかさ",
        "巨門" =>
            "弁と探究の星。鋭い洞察と弁舌を持ち、物事の裏まで掘り下げる口才と研究心",
        "天相" =>
            "印と補佐の星。礼節を重んじ調整に長け、人を立てて場を整える宰相の品格",
        "天梁" =>
            "蔭と長老の星。慈愛と分別を備え、人を救い導く年長者のような庇護の力",
        "七殺" =>
            "将と開拓の星。独立心が強く決断力に富む、逆境を切り開く先鋒の気概",
        "破軍" =>
            "破と先駆の星。古いものを壊して新しく作り変える、変化と開拓のエネルギー",

        "左輔" => "補佐の吉星。実直に人を助ける裏方の力",
        "右弼" => "補佐の吉星。人の縁をつなぐ世話役の力",
        "文昌" => "学問の吉星。文章・試験・正統な学識の才",
        "文曲" => "才芸の吉星。表現・芸術・口才の華",
        "天魁" => "貴人の吉星。目上・年長者の引き立て",
        "天鉞" => "貴人の吉星。陰からの助けと縁の後押し",
        "禄存" => "財禄の吉星。蓄財と堅実な実利",
        "天馬" => "移動の星。遷り・出張・変化の活力",

        "擎羊" => "刃の煞星。勢いと攻めの反面、急ぎすぎや摩擦に注意",
        "陀羅" => "鈍の煞星。粘り強さの反面、停滞や遠回りに注意",
        "火星" => "急火の煞星。瞬発力の反面、短気や衝動に注意",
        "鈴星" => "陰火の煞星。内に秘める強さの反面、こもった苛立ちに注意",
        "地空" => "空亡の星。発想の自由さの反面、計画の空転に注意",
        "地劫" => "耗散の星。思い切りのよさの反面、散財や中断に注意",

        _ => "その星ならではの持ち味",
    };

    /// <summary>星の持ち味を活かすための戦略助言。</summary>
    public static string StarAdvice(string star) => star switch
    {
        "紫微" => "人をまとめ、責任ある立場を担うほど安定します。"
                + "プライドが高くなりすぎると孤立しやすいので、補佐役（左輔・右弼）を素直に頼ることが器を広げます",
        "天機" => "企画・分析・参謀の役回りで力を発揮します。"
                + "考えすぎて動けなくなりやすいので、八割で動き出す習慣が運を回します",
        "太陽" => "公の場・人前・奉仕の場で輝きます。"
                + "人に尽くしすぎて消耗しないよう、休む時間を先に確保すると長続きします",
        "武曲" => "実務・財務・現場の決断で頼られます。"
                + "情より理が勝ちやすいので、言葉のやわらかさを意識すると人間関係が整います",
        "天同" => "和やかさと楽しさを生む場で運が回ります。"
                + "安楽に流れすぎないよう、自分から区切りや目標を立てると伸びます",
        "廉貞" => "規律と情熱を両立させる仕事で本領を発揮します。"
                + "極端に振れやすいので、ひと呼吸おく習慣が味方になります",
        "天府" => "管理・蓄積・守りの場で信用を積みます。"
                + "守りに入りすぎると停滞するので、計画的な攻めも取り入れると活きます",
        "太陰" => "陰で支える・育てる・貯める役割で力が出ます。"
                + "抱え込みやすいので、気持ちを言葉にして共有すると軽くなります",
        "貪狼" => "多才と社交を活かせる場で華やぎます。"
                + "あれもこれもで散りやすいので、本命を一つ決めると成果が集まります",
        "巨門" => "専門研究・弁舌・調査の道で深みが出ます。"
                + "口は災いの元にもなるので、言葉を選ぶ意識が信頼を守ります",
        "天相" => "補佐・調整・接遇の役で重宝されます。"
                + "人に合わせすぎて自分を見失わないよう、軸を持つと安定します",
        "天梁" => "年長者・指導・救済の立場で評価されます。"
                + "お節介が過ぎないよう、相手の自立を尊ぶと縁が深まります",
        "七殺" => "独立・開拓・第一線で力を出し切ります。"
                + "勢い任せで孤立しやすいので、要所で人と組む柔軟さが鍵です",
        "破軍" => "変革・刷新・新規開拓の場で本領を発揮します。"
                + "壊しっぱなしにせず、作り直す出口を決めると実ります",

        _ => "この星の持ち味が活きる場を選ぶことが第一です",
    };

    // --- 宮ごとの読み方（人生の領域）---

    public static string PalaceMeaning(string palace)
    {
        // Aliases are folded before lookup because the switch below lists only canonical names:
        // 奴僕宮 and 僕役宮 become 交友宮, and 事業宮 becomes 官禄宮, so each alias reads the same entry as its
        // canonical name. Skipping this step would send alias names to the generic default. Any
        // other name, including null, passes through unchanged.
        var p = NormalizePalace(palace);
        // Matching is exact on the kanji text, so a palace written without the trailing 宮 or with
        // extra spaces returns the default 人生の一領域 and not a near match. Like the other texts in
        // this class, the returned phrases end without 。.
        return p switch
        {
            "命宮" => "性格の核・人生全体の方向性を示す最重要の宮",
            "兄弟宮" => "兄弟姉妹・親しい仲間・協力者との関わり",
            "夫妻宮" => "恋愛・結婚・配偶者像とパートナーシップ",
            "子女宮" => "子供・部下・後進、創造力や性愛の傾向",
            "財帛宮" => "お金の入り方・使い方・財運の質",
            "疾厄宮" => "体質・健康・心身の弱点と養生の傾向",
            "遷移宮" => "外の世界・対人・移動・チャンスの巡り",
            "交友宮" => "友人・同僚・部下など横と下のつながり",
            "官禄宮" => "仕事・社会的役割・キャリアと立身",
            "田宅宮" => "住まい・不動産・家庭環境と蓄え",
            "福徳宮" => "精神性・価値観・楽しみと内面の充実",
            "父母宮" => "親・目上・上司との関わり、受け継ぐもの",
            _ => "人生の一領域",
        };
    }

    // --- 四化の意味 ---

    public static string SihuaEffect(SihuaKind kind) => kind switch
    {
        SihuaKind.化禄 => "その星に財・縁・発展の追い風が吹き、入った宮の分野で実りや好機が広がりやすくなります",
        SihuaKind.化権 => "その星に権力・主導・実行の力が加わり、入った宮の分野で主導権を握りやすくなります",
        SihuaKind.化科 => "その星に名声・学識・体裁の輝きが加わり、入った宮の分野で評価や助けを得やすくなります",
        SihuaKind.化忌 => "その星にこだわり・執着・摩擦の負荷がかかり、入った宮の分野が人生の課題テーマになりやすくなります",
        _ => "四化の働きが加わります",
    };

    // --- 命盤の基礎（五行局・命宮地支の持ち味）---

    public static string FiveElementClass(string className)
    {
        // Unlike the other lookups, this method tests for a substring instead of exact matching.
        // Any label that contains an element character selects that element's sentence, so both
        // 水二局 and a bare 水 give the water reading. A null className throws at the first Contains
        // call and never reaches the fallback.
        // The checks run in a fixed order and the first hit returns. A label containing two
        // element characters therefore takes the earlier one: a string holding both 木 and 火 gets
        // the wood sentence, because 木 is tested before 火. Reordering these lines changes such
        // results.
        if (className.Contains('水')) return "水二局。星の安置が早く、感受性が高く流れに乗る柔軟さを持つ土台";
        // Each returned sentence begins with its full class name, from 水二局 to 火六局. The output
        // therefore states the number even when the input label carried only the element
        // character.
        if (className.Contains('木')) return "木三局。伸びやかな成長力と向上心を土台に持つ局";
        if (className.Contains('金')) return "金四局。けじめと実行力、物事を仕上げる堅さを土台に持つ局";
        if (className.Contains('土')) return "土五局。安定感と現実を支える堅実さを土台に持つ局";
        if (className.Contains('火')) return "火六局。情熱と瞬発力、人を照らす華やかさを土台に持つ局";
        // This line is reached when no element character appears, for example with an empty
        // string, and it gives a neutral sentence instead of an error.
        return "五行局を土台に持つ命盤";
    }

    /// <summary>
    /// Each of the twelve branches maps to one personality phrase ending in タイプ. Any other
    /// EarthBranch value, such as an integer cast outside the defined members, falls to the generic
    /// default, so an out-of-range branch never throws here.
    /// </summary>
    public static string MingBranchFlavor(EarthBranch branch) => branch switch
    {
        EarthBranch.子 => "知性と適応力に富み、静かに芯を通すタイプ",
        EarthBranch.丑 => "粘り強く堅実で、地道に土台を築くタイプ",
        EarthBranch.寅 => "行動的で開拓心があり、前へ出るタイプ",
        EarthBranch.卯 => "穏やかで人当たりがよく、和を大切にするタイプ",
        EarthBranch.辰 => "スケールが大きく、変化を取り込んで伸びるタイプ",
        EarthBranch.巳 => "聡明で戦略的、内に情熱を秘めるタイプ",
        EarthBranch.午 => "明るく華やかで、表に立って人を引っぱるタイプ",
        EarthBranch.未 => "情に厚く面倒見がよい、温和で粘るタイプ",
        EarthBranch.申 => "機転が利き器用で、要領よく立ち回るタイプ",
        EarthBranch.酉 => "几帳面で美意識が高く、完成度を求めるタイプ",
        EarthBranch.戌 => "忠実で責任感が強く、守りに信頼を得るタイプ",
        EarthBranch.亥 => "懐が深く包容力があり、ゆったり構えるタイプ",
        _ => "独自の持ち味を備えるタイプ",
    };

    // --- 運勢テーマ別の戦略 ---

    /// <summary>運勢テーマと主星からの、テーマ別のアドバイス文。</summary>
    public static string StarForTheme(string star, string theme) => theme switch
    {
        "恋愛" or "結婚" => star switch
        {
            "紫微" => "尊重され立ててくれる相手と安定します。主導権を譲り合えると円満です",
            "天機" => "会話と知的な刺激でつながるタイプ。考えすぎて踏み出しが遅れがちです",
            "太陽" => "尽くし、明るく引っぱる愛し方。相手にも自分にも休息を与えると長続きします",
            "武曲" => "言葉より行動で示すタイプ。やわらかな表現を添えると誤解が減ります",
            "天同" => "一緒に楽しめる相手と縁が深まります。受け身になりすぎない工夫が鍵です",
            "廉貞" => "情熱的で一途な反面、駆け引きに振れやすいので素直さが武器になります",
            "天府" => "家庭的で堅実な交際を好み、安心できる相手と長く続きます",
            "太陰" => "繊細で尽くす愛し方。理解者に出会えると深く支え合えます",
            "貪狼" => "魅力的で恋多きタイプ。本命を一人に絞る覚悟が安定を呼びます",
            "巨門" => "本音で語り合える相手と縁が深まります。言葉の角に気をつけると円満です",
            "天相" => "相手を立て、礼を尽くす愛し方。世話を焼きすぎない距離感が大切です",
            "天梁" => "包み込み導く年長者的な愛し方。対等さも意識すると関係が育ちます",
            "七殺" => "情熱的で一直線。束縛より自由を認め合える相手と長続きします",
            "破軍" => "刺激と変化を求めるタイプ。腰を据える相手と出会うと落ち着きます",
            _ => "持ち味が活きる相手を、焦らず選ぶことが大切です",
        },
        "仕事" or "転職" => star switch
        {
            "紫微" => "管理職・経営・統括など、人の上に立つ立場で実力が出ます",
            "天機" => "企画・分析・コンサル・参謀役など、頭脳で支える仕事に適性があります",
            "太陽" => "教育・公益・営業・広報など、表に立って人を照らす仕事で輝きます",
            "武曲" => "財務・実業・技術・現場指揮など、実利と決断の仕事で頼られます",
            "天同" => "サービス・企画・福祉など、和やかさと楽しさを生む仕事と好相性です",
            "廉貞" => "法務・規律・芸術・IT など、筋を通す仕事や個性を活かす仕事に向きます",
            "天府" => "管理・経理・不動産・金融など、蓄積と守りの仕事で重宝されます",
            "太陰" => "経理・企画・育成・裏方など、陰で支え整える仕事で力を発揮します",
            "貪狼" => "営業・エンタメ・交渉・多角経営など、社交と多才を活かす仕事が天職です",
            "巨門" => "研究・専門職・弁護・教育・評論など、弁舌と探究の仕事で評価されます",
            "天相" => "秘書・調整役・接遇・補佐など、人を立てて整える仕事が天職です",
            "天梁" => "医療・福祉・教育・士業など、人を救い導く仕事で信頼を得ます",
            "七殺" => "独立・開拓営業・現場第一線など、体を張って切り開く仕事で輝きます",
            "破軍" => "新規事業・改革・クリエイティブなど、刷新と開拓の仕事に適性があります",
            _ => "持ち味が活きる持ち場を選ぶことが第一です",
        },
        "金運" => star switch
        {
            "武曲" => "財星そのもの。実務と決断で着実に稼ぎ、貯める力に長けます",
            "禄存" or "天府" => "蓄財・管理の星。コツコツ貯め、堅実に増やすのが得意です",
            "太陰" => "コツコツ貯める内助の財。固定費の見直しと貯蓄の仕組み化が向きます",
            "貪狼" => "縁と才芸が財に変わる星。人脈と複数の収入源を活かせます",
            "破軍" or "七殺" => "波の大きい財運。大勝負より本業の安定を柱にすると堅いです",
            _ => "本業の評価を上げ、収入の柱を太くすることが近道です",
        },
        "健康" => "無理を重ねず、休息と養生を先に予定へ入れることが第一です（体質の目安であり医療診断ではありません）",
        _ => StarEssence(star) + "が人生全体の推進力になります",
    };

    /// <summary>主星から導く養生の傾向（体質の目安であり医療診断ではない）。</summary>
    public static string HealthHint(string star) => star switch
    {
        "太陽" or "火星" or "廉貞" => "目・心臓・血流・のぼせや炎症に出やすい傾向（過労や睡眠不足に注意）",
        "太陰" or "天同" or "巨門" => "冷え・むくみ・消化器・婦人科系に出やすい傾向（冷えと不規則な食事に注意）",
        "武曲" or "七殺" or "破軍" => "外傷・歯・骨・呼吸器に出やすい傾向（無理な力仕事や急ぎに注意）",
        "文曲" or "天機" or "文昌" => "神経・自律神経・睡眠に出やすい傾向（考えすぎと目の酷使に注意）",
        "貪狼" => "肝胆・ホルモン・嗜好の偏りに出やすい傾向（飲食・夜更かしに注意）",
        _ => "心身の疲れをためやすい時期に検診と休養を先に確保すると安心です",
    };

    // --- 旺閑陥（強/中/弱）---

    /// <summary>星の状態（七段階 → 強/中/弱 の3段階）へ変換する。</summary>
    public static string ToThreeTier(StarBrightness b) => b switch
    {
        StarBrightness.廟 or StarBrightness.旺 or StarBrightness.得 => "強",
        StarBrightness.利 or StarBrightness.平 => "中",
        StarBrightness.不 or StarBrightness.陥 => "弱",
        _ => "—",
    };

    /// <summary>状態ごとの読み口（読者向け一文）。</summary>
    public static string BrightnessTone(StarBrightness b) => b switch
    {
        StarBrightness.廟 or StarBrightness.旺 or StarBrightness.得
            => "この宮では力を得て（廟旺）、その長所がはっきりと表に出ます",
        StarBrightness.利 or StarBrightness.平
            => "この宮では平均的な力で、状況に応じて持ち味が出ます",
        StarBrightness.不 or StarBrightness.陥
            => "この宮では力を落としており（陥）、その性質は長所より課題として現れやすいため、丁寧に向き合うことが開運につながります",
        _ => "強弱の収録がないため、性質そのものを目安にお読みください",
    };

    // --- 宮の正規化 ---

    /// <summary>宮名のエイリアスを正規形へ（奴僕宮・僕役宮→交友宮、事業宮→官禄宮）。</summary>
    public static string NormalizePalace(string palace) => palace switch
    {
        "奴僕宮" or "僕役宮" => "交友宮",
        "事業宮" => "官禄宮",
        _ => palace,
    };
}
