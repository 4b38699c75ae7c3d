/*
 * The local AI jobs (--ai-test, --chat-test, --social-test) and the first-run diagnostics, through
 * the classes as App wires them. Each host gets its own env var names and LocalAppData folder, so
 * no test sees another's settings; "with model" puts a placeholder model file and a link to the
 * stubs/llama-server stand-in side by side in a temp folder, where the host finds and starts it.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Diagnostics;
using FortuneKit.LocalAi;

namespace ZiweiPro.Tests.LocalAi;

public sealed class LocalAiTests : IDisposable
{
    /// <summary>
    /// The closing line the offline polisher adds after a blank line; the model path must not add
    /// it, and the offline path must add it only once.
    /// </summary>
    private const string Closing = "本鑑定は紫微斗数上の傾向整理としてお読みください。";
    /// <summary>
    /// The fixed reply LocalAiChatService gives when no local model can answer.
    /// </summary>
    private const string Unavailable = "このPCでは軽量AIが利用できないため、AIによる回答はできません。";
    private const string Sample = "【命宮の主星】\n命宮に紫微星を持ち、周囲をまとめる落ち着きと品位が持ち味です。\n三方四正に輔星が会えば、人の引き立てを受けやすい配置になります。";
    /// <summary>
    /// Only created when a host with a model is built, which is why Dispose checks that it exists
    /// before deleting it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ziwei-ai-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every host made is kept here so Dispose can release each one.
    /// </summary>
    private readonly List<LlamaServerHost> _hosts = [];

    private LlamaServerHost Host(bool model, bool disabled = false)
    {
        // Environment variables are process-wide and outlive a test, so a new GUID in the app
        // folder name and in both env var names stops one host from reading another host's
        // switches or model path.
        var id = Guid.NewGuid().ToString("N");
        var options = new LocalAiOptions("ZiweiProTest-" + id, "ZIWEI_TEST_DISABLE_" + id, "ZIWEI_TEST_MODEL_" + id,
            "qwen2.5-1.5b-instruct-q4_k_m.gguf", "https://example.invalid/model.gguf", "", 0);
        if (model)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_dir, id)).FullName;
            File.WriteAllText(Path.Combine(folder, options.ModelFileName), "GGUF placeholder");
            var stub = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(stub, "stubs", "llama-server", "llama-server"))) stub = Path.GetDirectoryName(stub)!;
            File.CreateSymbolicLink(Path.Combine(folder, "llama-server"), Path.Combine(stub, "stubs", "llama-server", "llama-server"));
            Environment.SetEnvironmentVariable(options.ModelFileEnvVar, Path.Combine(folder, options.ModelFileName));
        }
        // Setting the disable switch after the model is in place gives a host that finds a model
        // but must not use it.
        if (disabled) Environment.SetEnvironmentVariable(options.DisableEnvVar, "1");
        var host = new LlamaServerHost(options);
        _hosts.Add(host);
        return host;
    }

    private static PolishReadingTextUseCase Polish(LlamaServerHost host) =>
        new(new LlamaServerTextPolisher(host, "鑑定文を整えてください。", new OfflineTextPolisher(Closing)));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AiTest_WithoutModelOrWhenDisabled_FallsBackToOfflinePolisher(bool modelButDisabled)
    {
        var host = Host(model: modelButDisabled, disabled: modelButDisabled);
        var result = await Polish(host).ExecuteAsync(Sample);
        // ModelPath is set only in the disabled case, which shows the fallback came from the
        // switch and not from a missing model file.
        Assert.Equal(modelButDisabled, host.ModelPath is not null);
        Assert.False(result.UsedLocalModel);
        Assert.StartsWith("【命宮の主星】\n命宮に紫微星", result.Text);
        Assert.EndsWith("\n\n" + Closing, result.Text);
        Assert.Contains(result.Notes, n => n.Contains("オフライン整形"));
    }

    [Fact]
    public async Task AiTest_WithModel_StartsServerAndReturnsItsText()
    {
        // The expected text is the input with a blank line added before the second heading and no
        // closing line; the offline polisher would have appended Closing, so this separates the
        // two paths.
        var result = await Polish(Host(model: true)).ExecuteAsync(Sample + "\n【大限】\n第二大限は学びの時期です。");
        Assert.True(result.UsedLocalModel);
        Assert.Equal(Sample + "\n\n【大限】\n第二大限は学びの時期です。", result.Text);
        Assert.DoesNotContain(Closing, result.Text);
    }

    /// <summary>
    /// Case 1: double spaces become one, repeated 。 and 、 collapse to one, CRLF and runs of blank
    /// lines become one blank line, trailing spaces go, the leading full-width space stays, and
    /// Closing follows a blank line. Case 2: a blank line is put before a 【】 heading. Case 3: a
    /// closing already at the end is not added again and the final newline is dropped.
    /// </summary>
    [Theory]
    [InlineData("a  b。。\r\n\r\n\r\n　c、、d  ", "a b。\n\n　c、d\n\n" + Closing)]
    [InlineData("本文\n【見出し】\n続き", "本文\n\n【見出し】\n続き\n\n" + Closing)]
    [InlineData("本文\n\n" + Closing + "\n", "本文\n\n" + Closing)]
    public async Task OfflinePolisher_TidiesAndAddsClosingOnce(string input, string expected) =>
        Assert.Equal(expected, (await new OfflineTextPolisher(Closing).PolishAsync(input)).Text);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ChatTest_AnswersThroughServerOrWithFixedReply(bool model)
    {
        var ask = new AskAiAssistantUseCase(new LocalAiChatService(Host(model), Unavailable));
        var answer = await ask.ExecuteAsync("あなたはアシスタントです。", " 紫微星ってどんな星ですか？ ");
        // The question's surrounding spaces are trimmed before it is sent; with a model the
        // expected answer is the trimmed question itself.
        Assert.Equal(model ? "紫微星ってどんな星ですか？" : Unavailable, answer);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SocialTest_DraftsWithoutForbiddenTerms(bool model)
    {
        // The tags include a full-width ＃ with a leading space, a duplicate 占い and サンプル占い; the
        // expected ending "#紫微斗数 #占い" shows the hash is normalised, the duplicate merged and the
        // tag containing サンプル left out.
        var generate = new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(Host(model), new OfflineSocialPostComposer()));
        var draft = await generate.ExecuteAsync("占術: 紫微斗数／鑑定テーマ: サンプル 太郎さんの総合鑑定／命宮: 午（紫微）",
            ["紫微斗数", " ＃占い", "サンプル占い", "占い"], ["サンプル 太郎"]);
        // The mode label starts with 軽量AI only when the server produced the draft.
        Assert.Equal(model, draft.Mode.StartsWith("軽量AI"));
        // Both parts of the forbidden name "サンプル 太郎" must be gone from the draft, not just the
        // full name.
        Assert.DoesNotContain("太郎", draft.Text);
        Assert.DoesNotContain("サンプル", draft.Text);
        Assert.Contains("命宮", draft.Text);
        Assert.EndsWith("\n\n#紫微斗数 #占い", draft.Text);
    }

    [Theory]
    [InlineData(true, 8, LocalAiMode.LocalModel)]
    [InlineData(true, 2, LocalAiMode.Offline)]
    [InlineData(false, 8, LocalAiMode.Offline)]
    public void Diagnostics_LinesAndRecommendedAiMode(bool model, long memoryGb, LocalAiMode expected)
    {
        // Shifting by 30 turns gigabytes into bytes, e.g. 8 << 30 = 8,589,934,592; only the model
        // plus 8 GB case recommends the local model, and start-up is allowed in all three.
        var result = new RunFirstDiagnosticsUseCase(new DiagnosticsService(new Probe(memoryGb << 30), Host(model))).Execute();
        Assert.Equal(expected, result.RecommendedAiMode);
        Assert.True(result.CanStart);
        Assert.Contains(model ? "✓ 軽量AIモデル: qwen2.5-1.5b-instruct-q4_k_m.gguf" : "△ 軽量AIモデル: 未配置（オフライン整形で動作します）", result.Lines);
        Assert.Contains("✓ データ保存先: /data/ZiweiPro（書き込み可）", result.Lines);
        // The recommendation is always the last diagnostic line.
        Assert.StartsWith("推奨AIモード: " + (expected == LocalAiMode.LocalModel ? "軽量AI" : "オフライン"), result.Lines[^1]);
    }

    public void Dispose()
    {
        // Hosts are disposed before the folder is deleted, since that folder holds the model file
        // and server link they were given.
        _hosts.ForEach(h => h.Dispose());
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A fixed environment where only total memory varies between cases; the data folder,
    /// writability and 10 GiB of free disk are constant.
    /// </summary>
    private sealed class Probe(long memory) : IEnvironmentProbe
    {
        public string OsDescription => "TestOS";
        public string RuntimeDescription => ".NET";
        public int ProcessorCount => 4;
        public long TotalMemoryBytes => memory;
        public string DataFolder => "/data/ZiweiPro";
        public bool CanWriteDataFolder() => true;
        public long? FreeDiskBytes() => 10L << 30;
    }
}
