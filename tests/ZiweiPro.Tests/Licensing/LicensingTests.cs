/*
 * The licence command-line jobs (--license-issue/-batch/-request/-activate) along the path
 * LicenseCli and App take through FortuneKit, with a key pair each test makes, and the trial window.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FortuneKit.Application.Startup;
using FortuneKit.Licensing;

namespace ZiweiPro.Tests.Licensing;

public sealed class LicensingTests : IDisposable
{
    private static readonly string ThisMachineSeed = Environment.MachineName + "|" + Environment.UserName;
    private readonly string _dir = Directory.CreateTempSubdirectory("ziwei-lic-").FullName;
    private string TokenPath => Path.Combine(_dir, "license-premium.token");

    public void Dispose() => Directory.Delete(_dir, true);

    // A key pair the test makes.
    private static (string PrivatePem, string PublicPem) GenerateKeys()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    // LicenseCli.IssueToken / GenerateBatch: import the private key PEM, sign with LicenseService(null).
    private static string Issue(string privatePem, string licenseKey, string[] machineHashes, string reason = "purchase")
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privatePem);
        return new LicenseService(null).IssueToken(licenseKey, machineHashes, ecdsa, reason).Compact;
    }

    // LicenseCli.DecodeRequest
    private static (string LicenseKey, string MachineHash) DecodeRequest(string code)
    {
        var s = code.Replace('-', '+').Replace('_', '/');
        using var doc = JsonDocument.Parse(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
        return (doc.RootElement.GetProperty("licenseKey").GetString()!, doc.RootElement.GetProperty("machineHash").GetString()!);
    }

    private LicenseManager Manager(string publicPem, string? seed = null) => new(new LicenseService(), publicPem, TokenPath, seed);

    [Fact]
    public void Request_DecodesToProductAndThisMachinesHash()
    {
        var code = new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", ThisMachineSeed).RequestCode;
        Assert.DoesNotContain('=', code);
        var (licenseKey, machineHash) = DecodeRequest(code);
        Assert.Equal("PRO-LICENSE", licenseKey);
        Assert.Equal(LicenseManager.ComputeMachineHash(ThisMachineSeed), machineHash);
    }

    [Fact]
    public void Issue_TokenForRequestActivatesThisMachineAndIsStatusOnNextStart()
    {
        var (privatePem, publicPem) = GenerateKeys();
        Assert.False(new GetLicenseStatusUseCase(Manager(publicPem)).Execute().IsActivated);
        var (licenseKey, machineHash) = DecodeRequest(
            new CreateManualActivationRequestUseCase().Execute("PRO-LICENSE", ThisMachineSeed).RequestCode);

        var result = new ActivateLicenseUseCase(Manager(publicPem)).Execute(Issue(privatePem, licenseKey, [machineHash]) + "\n");

        Assert.True(result.IsActivated, result.Detail);
        Assert.Contains("PRO-LICENSE", result.Detail);
        var status = new GetLicenseStatusUseCase(Manager(publicPem)).Execute();
        Assert.True(status.IsActivated, status.Detail);
    }

    [Fact]
    public void Batch_GenericTokenActivatesAnyMachine()
    {
        var (privatePem, publicPem) = GenerateKeys();
        var token = Issue(privatePem, "ZWP-00001", [], "batch");
        var result = new ActivateLicenseUseCase(Manager(publicPem, "OTHER-PC|someone")).Execute(token);
        Assert.True(result.IsActivated, result.Detail);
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
        var (privatePem, publicPem) = GenerateKeys();
        var thisHash = LicenseManager.ComputeMachineHash(ThisMachineSeed);
        string token = kind switch
        {
            "otherKey" => Issue(GenerateKeys().PrivatePem, "PRO-LICENSE", [thisHash]),
            "tampered" => Tamper(Issue(privatePem, "PRO-LICENSE", [thisHash])),
            "otherMachine" => Issue(privatePem, "PRO-LICENSE", [LicenseManager.ComputeMachineHash("OTHER-PC|bob")]),
            "garbage" => "not-a-token",
            _ => " ",
        };

        var result = new ActivateLicenseUseCase(Manager(publicPem)).Execute(token);

        Assert.False(result.IsActivated);
        Assert.Contains(reason, result.Detail);
        Assert.False(File.Exists(TokenPath));
    }

    // Turns the signed token into a generic one (empty machine list) while keeping the signature.
    private static string Tamper(string compact)
    {
        var parts = compact.Split('.');
        var json = Encoding.UTF8.GetString(System.Buffers.Text.Base64Url.DecodeFromChars(parts[0]));
        var forged = System.Text.RegularExpressions.Regex.Replace(json, "\"machineHashes\":\\[[^\\]]*\\]", "\"machineHashes\":[]");
        Assert.NotEqual(json, forged);
        return System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes(forged)) + "." + parts[1];
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(-1, false)]
    public void TrialWindow_IncludesBothEndsOnly(int offset, bool allowed)
    {
        Assert.Equal(allowed, TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowStart.AddDays(offset)));
        Assert.Equal(allowed, TrialInputPolicy.IsAllowed(TrialInputPolicy.WindowEnd.AddDays(-offset)));
        Assert.True(TrialInputPolicy.IsAllowed(TrialInputPolicy.DefaultDate));
    }
}
