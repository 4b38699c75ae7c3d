/*
 * The licence use cases of the start-up and manual activation screens (and of the --license-request
 * and --license-activate command-line jobs). The request code is Base64Url (no padding) of UTF-8
 * JSON {"licenseKey","machineHash"}, which the vendor's --license-issue decodes; its machine hash
 * is computed as LicenseManager computes it at activation.
 */
using System.Buffers.Text;
using System.Text.Json;
using FortuneKit.Licensing;

namespace FortuneKit.Application.Startup;

public sealed record ManualActivationRequestResult(string RequestCode);

public sealed class CreateManualActivationRequestUseCase
{
    public ManualActivationRequestResult Execute(string productId, string machineKeySeed)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            licenseKey = productId,
            machineHash = LicenseManager.ComputeMachineHash(machineKeySeed),
        });
        return new ManualActivationRequestResult(Base64Url.EncodeToString(json));
    }
}

public sealed class ActivateLicenseUseCase(ILicenseManager licenseManager)
{
    public LicenseStatus Execute(string activationKey) => licenseManager.Activate(activationKey);
}

public sealed class GetLicenseStatusUseCase(ILicenseManager licenseManager)
{
    public LicenseStatus Execute() => licenseManager.GetStatus();
}
