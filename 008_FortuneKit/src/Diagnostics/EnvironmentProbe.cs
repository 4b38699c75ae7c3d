/*
 * What the first-run diagnostics read about the machine: the OS and runtime, CPU cores, memory, the
 * product's data folder under LocalAppData (whether it can be written) and the free disk space
 * there. SystemEnvironmentProbe reads the running machine; the write test creates the data folder
 * when it is missing, as the product will on first use anyway.
 */
using System.Runtime.InteropServices;

namespace FortuneKit.Diagnostics;

public interface IEnvironmentProbe
{
    string OsDescription { get; }
    string RuntimeDescription { get; }
    int ProcessorCount { get; }
    long TotalMemoryBytes { get; }
    string DataFolder { get; }
    bool CanWriteDataFolder();
    long? FreeDiskBytes();
}

public sealed class SystemEnvironmentProbe : IEnvironmentProbe
{
    public SystemEnvironmentProbe(string appName) =>
        DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);

    public string OsDescription => $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";
    public string RuntimeDescription => RuntimeInformation.FrameworkDescription;
    public int ProcessorCount => Environment.ProcessorCount;
    public long TotalMemoryBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    public string DataFolder { get; }

    public bool CanWriteDataFolder()
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            var probe = Path.Combine(DataFolder, $".write-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public long? FreeDiskBytes()
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(DataFolder))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
