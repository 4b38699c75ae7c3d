/*
 * Offers, at the interactive start, to download the local AI model when it is missing and the AI
 * is not switched off. The question is asked only when a network is available, and the download
 * runs in the background into the product's LocalAppData folder: the file is kept only when its
 * size and SHA-256 match the options, so start-up never waits on the network and a broken download
 * leaves nothing behind. Until the model is there the product takes its offline paths.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows;
using FortuneKit.LocalAi;

namespace FortuneKit.Wpf;

public static class ModelDownloadDialog
{
    public static void EnsureModel(LocalAiOptions options)
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(options.DisableEnvVar)))
        {
            return;
        }

        using (var host = new LlamaServerHost(options))
        {
            if (host.ModelPath is not null)
            {
                return;
            }
        }

        if (!NetworkInterface.GetIsNetworkAvailable() || string.IsNullOrWhiteSpace(options.ModelDownloadUrl))
        {
            return;
        }

        var sizeMb = options.ExpectedModelSizeBytes / (1024 * 1024);
        var answer = MessageBox.Show(
            $"AIアシスタント用の軽量AIモデル（約{sizeMb:N0}MB）をダウンロードしますか？\nダウンロードは裏で行われ、その間もアプリはそのまま使えます。",
            "軽量AIモデル", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), options.AppDataFolderName);
        _ = Task.Run(() => DownloadAsync(options, folder));
    }

    private static async Task DownloadAsync(LocalAiOptions options, string folder)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, options.ModelFileName);
        var partial = target + ".part";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromHours(2) };
            await using (var source = await http.GetStreamAsync(options.ModelDownloadUrl))
            await using (var file = File.Create(partial))
            {
                await source.CopyToAsync(file);
            }

            bool valid;
            await using (var file = File.OpenRead(partial))
            {
                valid = file.Length == options.ExpectedModelSizeBytes
                    && Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(options.ExpectedModelSha256, StringComparison.OrdinalIgnoreCase);
            }

            if (valid)
            {
                File.Move(partial, target, overwrite: true);
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
        }
        finally
        {
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }
}
