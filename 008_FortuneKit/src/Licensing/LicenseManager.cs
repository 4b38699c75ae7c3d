/*
 * Holds this PC's licence. Activate verifies a compact token against the product's public key,
 * requires its machine hash list to be empty (generic key) or to contain this PC's hash, and then
 * stores the token at the token path; GetStatus repeats the same checks on the stored token, so the
 * state read on the next start is the state activation left. The machine hash is SHA-256 (hex) of
 * the seed "MachineName|UserName", the same for the activation request and for activation.
 */
using System.Security.Cryptography;
using System.Text;

namespace FortuneKit.Licensing;

/// <summary>ライセンスの状態。Detail は画面・CLIにそのまま表示する説明。</summary>
public sealed record LicenseStatus(bool IsActivated, string Detail);

public interface ILicenseManager
{
    LicenseStatus Activate(string compactToken);

    LicenseStatus GetStatus();
}

public sealed class LicenseManager : ILicenseManager
{
    private readonly ILicenseService _service;
    private readonly string _publicKeyPem;
    private readonly string _tokenPath;
    private readonly string _machineHash;

    /// <param name="machineKeySeed">マシンハッシュの元。null はこのPC（MachineName|UserName）。</param>
    public LicenseManager(ILicenseService service, string publicKeyPem, string tokenPath, string? machineKeySeed)
    {
        _service = service;
        _publicKeyPem = publicKeyPem;
        _tokenPath = tokenPath;
        _machineHash = ComputeMachineHash(machineKeySeed ?? Environment.MachineName + "|" + Environment.UserName);
    }

    public static string ComputeMachineHash(string machineKeySeed)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineKeySeed)));

    public LicenseStatus Activate(string compactToken)
    {
        if (string.IsNullOrWhiteSpace(compactToken))
        {
            return new LicenseStatus(false, "認証キーが入力されていません。");
        }
        var status = Check(compactToken.Trim());
        if (status.IsActivated)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_tokenPath))!);
            File.WriteAllText(_tokenPath, compactToken.Trim());
        }
        return status;
    }

    public LicenseStatus GetStatus()
        => File.Exists(_tokenPath) ? Check(File.ReadAllText(_tokenPath).Trim()) : new LicenseStatus(false, "未認証（体験版）");

    private LicenseStatus Check(string compact)
    {
        var verified = _service.Verify(compact, _publicKeyPem);
        if (verified.Token is not { } token)
        {
            return new LicenseStatus(false, verified.Detail);
        }
        if (token.MachineHashes.Count > 0 && !token.MachineHashes.Contains(_machineHash, StringComparer.OrdinalIgnoreCase))
        {
            return new LicenseStatus(false, "この認証キーは別のPC向けに発行されています。");
        }
        return new LicenseStatus(true, $"製品版として認証済みです（ライセンスキー: {token.LicenseKey}）。");
    }
}
