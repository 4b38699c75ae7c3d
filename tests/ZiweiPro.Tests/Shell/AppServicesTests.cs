/*
 * App.ConfigureServices can't run here (WPF), so ShellHost mirrors it. These tests hold the mirror
 * to App.cs (every service App registers, except the WPF ones, is registered in ShellHost too) and
 * then resolve each of them, so a constructor parameter nobody registers fails here.
 */
using System.Text.RegularExpressions;

namespace ZiweiPro.Tests.Shell;

public sealed class AppServicesTests
{
    /// <summary>WPF registrations of App that ShellHost leaves out or replaces by itself.</summary>
    private static readonly string[] WpfOnly = ["ISnsCardImageExporter", "MainWindow"];

    [Fact]
    public void EveryServiceAppRegisters_IsMirrored_AndResolves()
    {
        using var host = new ShellHost();
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZiweiPro.sln"))) dir = dir.Parent!;
        var appCs = File.ReadAllText(Path.Combine(dir.FullName, "006_ZiweiProDesktop", "src", "App.cs"));
        var appServices = Regex.Matches(appCs, @"services\.Add(?:Singleton|Transient)<([\w.]+)")
            .Select(m => m.Groups[1].Value.Split('.')[^1]).Except(WpfOnly).ToList();

        Assert.True(appServices.Count > 50);
        Assert.Empty(appServices.Except(host.ServiceTypes.Select(t => t.Name)));
        Assert.All(host.ServiceTypes, t => Assert.NotNull(host.Resolve(t)));
    }
}
