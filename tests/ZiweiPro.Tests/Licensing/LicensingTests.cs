/*
 * The licence command-line jobs (--license-keygen/-issue/-batch/-request/-activate) through
 * LicenseCli itself and the FortuneKit use cases App calls, with keys each test makes, and the
 * trial window.
 */
using System.Text;
using FortuneKit.Application.Startup;
using FortuneKit.Licensing;
using ZiweiPro.Desktop;

namespace ZiweiPro.Tests.Licensing;

/// <summary>
/// Each test instance gets a fresh temp folder for key pairs, issued tokens and the saved licence
/// token, and Dispose deletes it with everything in it, so no saved token leaks from one test into
/// the next.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// The first test issues a token for this value and then activates it through a manager built
    /// with no seed, so it only passes if the manager's default machine identity matches this exact
    /// "machine|user" string.
    /// </summary>
    private static readonly string ThisMachineSeed = Environment.MachineName + "|" + Environment.UserName;
    private readonly string _dir = Directory.CreateTempSubdirectory("ziwei-lic-").FullName;
    /// <summary>
    /// Where LicenseManager stores an accepted token; the tests check whether this file exists to
    /// tell if an activation was saved.
    /// </summary>
    private string TokenPath => Path.Combine(_dir, "license-premium.token");

    public void Dispose() => Directory.Delete(_dir, true);

    // --license-keygen into a folder of its own; gives the private key's path and the public PEM.
    private (string PrivatePath, string PublicPem) GenerateKeys(string name = "keys")
    {
        var dir = Path.Combine(_dir, name);
        // The folder name lets one test hold two key pairs ("keys" and "other") side by side
        // without either overwriting the other.
        LicenseCli.GenerateKeys(dir);
        // The private key is returned as a path because IssueToken reads it from disk, while the
        // public key is returned as PEM text because LicenseManager takes the content itself.
        return (Path.Combine(dir, "license-private-key.pem"), File.ReadAllText(Path.Combine(dir, "license-public-key.pem")));
    }

    // --license-request on the given machine, then --license-issue for that request code.
    private string Issue(string privatePath, string seed)
    {
        // The seed passed here decides which machine the issued token is bound to; the refusal
        // test passes another seed to get a token for a different PC.
        var code = new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", seed).RequestCode;
        // Every call writes to the same file; that is harmless because the text is read straight
        // back before any other issue.
        var outPath = Path.Combine(_dir, "issued.token");
        LicenseCli.IssueToken(privatePath, code, "purchase", outPath);
        return File.ReadAllText(outPath);
    }

    /// <summary>
    /// Each call builds a new manager over the same TokenPath, so a later manager sees whatever an
    /// earlier one saved; this is how a restart is imitated.
    /// </summary>
    private LicenseManager Manager(string publicPem, string? seed = null) => new(new LicenseService(), publicPem, TokenPath, seed);

    [Fact]
    public void KeygenRequestIssue_TokenActivatesThisMachineAndIsStatusOnNextStart()
    {
        var (privatePath, publicPem) = GenerateKeys();
        Assert.False(new GetLicenseStatusUseCase(Manager(publicPem)).Execute().IsActivated);
        Assert.DoesNotContain('=', new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", ThisMachineSeed).RequestCode);

        // The appended newline checks that activation accepts a pasted token with trailing
        // whitespace.
        var result = new ActivateLicenseUseCase(Manager(publicPem)).Execute(Issue(privatePath, ThisMachineSeed) + "\n");

        Assert.True(result.IsActivated, result.Detail);
        Assert.Contains("PRO-LICENSE", result.Detail);
        // A brand-new manager reads TokenPath and reports activated, which proves the token was
        // written to disk and not only held by the manager that accepted it.
        var status = new GetLicenseStatusUseCase(Manager(publicPem)).Execute();
        Assert.True(status.IsActivated, status.Detail);
    }

    [Fact]
    public void Batch_GenericTokenActivatesAnyMachine()
    {
        var (privatePath, publicPem) = GenerateKeys();
        var tsv = Path.Combine(_dir, "keys.tsv");
        // Two keys with prefix "ZWP" give a header row plus one row per key, hence three rows; row
        // 2, column 1 is the second key's token, whose detail names "ZWP-00002".
        LicenseCli.GenerateBatch(privatePath, 2, tsv, "ZWP");
        var rows = File.ReadAllLines(tsv);
        Assert.Equal(3, rows.Length);
        var token = rows[2].Split('\t')[1];
        // The seed matches no machine the keys were made for, so activation succeeding shows a
        // batch token carries no machine binding.
        var result = new ActivateLicenseUseCase(Manager(publicPem, "OTHER-PC|someone")).Execute(token);
        Assert.True(result.IsActivated, result.Detail);
        Assert.Contains("ZWP-00002", result.Detail);
        Assert.True(File.Exists(TokenPath));
    }

    [Theory]
    [InlineData("otherKey", "署名")]
    [InlineData("tampered", "署名")]
    [InlineData("otherMachine", "別のPC")]
    [InlineData("garbage", "形式")]
    [InlineData("blank", "入力されていません")]
    public void Activate_RefusesBadTokensAndSaysWhy(string kind, string reason)
    {
        var (privatePath, publicPem) = GenerateKeys();
        // Each kind breaks one check: signed by another key pair, payload altered under the
        // original signature, bound to another seed, not a token at all, or only a space; the
        // expected reasons are 署名 (signature), 別のPC (another PC), 形式 (format) and 入力されていません
        // (nothing entered).
        string token = kind switch
        {
            "otherKey" => Issue(GenerateKeys("other").PrivatePath, ThisMachineSeed),
            "tampered" => Tamper(Issue(privatePath, ThisMachineSeed)),
            "otherMachine" => Issue(privatePath, "OTHER-PC|bob"),
            "garbage" => "not-a-token",
            _ => " ",
        };

        var result = new ActivateLicenseUseCase(Manager(publicPem)).Execute(token);

        Assert.False(result.IsActivated);
        Assert.Contains(reason, result.Detail);
        // A refused token must never reach TokenPath.
        Assert.False(File.Exists(TokenPath));
    }

    // Turns the signed token into a generic one (empty machine list) while keeping the signature.
    private static string Tamper(string compact)
    {
        // The compact token is the base64url payload, a dot, then the signature.
        var parts = compact.Split('.');
        var json = Encoding.UTF8.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(parts[0]));
        // Emptying machineHashes turns the payload into the generic form batch tokens use, so only
        // the signature check can stop it from activating anywhere.
        var forged = System.Text.RegularExpressions.Regex.Replace(json, "\"machineHashes\":\\[[^\\]]*\\]", "\"machineHashes\":[]");
        // If the payload had no machineHashes array, or it was already empty, nothing would change
        // and the tampered case would test nothing, so the test fails here instead.
        Assert.NotEqual(json, forged);
        // The forged JSON is re-encoded as base64url and rejoined with the untouched signature.
        return System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes(forged)) + "." + parts[1];
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(-1, false)]
    public void TrialWindow_IncludesBothEndsOnly(int offset, bool allowed)
    {
        // With offset 0 the first and last days themselves must be allowed; with -1 the start
        // moves one day earlier and the end one day later (-offset is +1), and both must be
        // refused.
        Assert.Equal(allowed, TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowStart.AddDays(offset)));
        Assert.Equal(allowed, TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowEnd.AddDays(-offset)));
        Assert.True(TrialInputPolicy.IsAllowed(TrialInputPolicy.DefaultDate));
    }
}
