/*
 * Exercises the service's jobs against a shared test environment under the Const folders.
 * Registration keeps one XML file per software id, and registering again updates the entry instead
 * of adding one. The update check reports that an update is needed and downloads it. It then
 * reports failure when the installer is refused, when its hash differs or when it cannot be saved,
 * and leaves no file behind for a mismatched hash. The firmware mirror downloads listed files
 * whose hashes match, so GetAvailableUpdates then offers only the matching newer file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SolvoZo.SMS;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Update;
using Xunit;

namespace SolvoZo.Tests;

/// <summary>The service's jobs that run in this process: registry, update check and download, firmware mirror.</summary>
[Collection("Sms")]
public class SmsFoundationTests
{
    /// <summary>
    /// Holds the test data folders copied by SmsTestEnv.Install; the tests in the "Sms" collection
    /// run one at a time because they share these folders.
    /// </summary>
    static readonly string Data = Path.Combine(SmsTestEnv.Root, "data");

    /// <summary>
    /// Creates the service folders before any test, so writes into them do not fail on a missing
    /// directory.
    /// </summary>
    static SmsFoundationTests()
    {
        Directory.CreateDirectory(Const.SOFTWARE_PATH);
        Directory.CreateDirectory(Const.UPDATE_PATH);
    }

    [Fact]
    public void RegistryKeepsOneXmlFilePerSoftware()
    {
        string folder = SmsTestEnv.Install(Path.Combine(Data, "Meter"), "Meter");
        SMSManager.Register(new SoftwareInfo { Name = "Meter", InstallPath = folder, Executable = "Meter.exe" });

        var info = SMSManager.GetSoftwareInfo(new SoftwareInfo { Name = "Meter", InstallPath = folder, Executable = "Meter.exe" });
        // The registry returns the entry with its version and Id filled in; its XML file is named
        // after that Id.
        Assert.Equal("1.0.0.0", info.Version);
        Assert.True(File.Exists(Path.Combine(Const.SOFTWARE_PATH, info.Id + ".xml")));
        Assert.Contains("<software", File.ReadAllText(info.FileName));

        // Registering the same name and folder again updates the entry: the Id lookup sees the new
        // flag, and Meter is listed once.
        SMSManager.Register(new SoftwareInfo { Name = "Meter", InstallPath = folder, Executable = "Meter.exe", HasExtraJobs = true });
        Assert.True(SMSManager.GetSoftwareInfo(info.Id).HasExtraJobs);
        Assert.Single(SMSManager.GetInstalledSoftware(), s => s.Name == "Meter");

        SMSManager.Unregister(info);
        Assert.DoesNotContain(SMSManager.GetInstalledSoftware(), s => s.Name == "Meter");
    }

    /// <summary>
    /// Subscribes before checking, so a quick download cannot finish unseen; successful is null
    /// when no update is needed, and a wait over 30 seconds throws TimeoutException.
    /// </summary>
    static async Task<(bool needed, bool? successful)> Check(SoftwareInfo software)
    {
        using var updater = new UpdaterV2(software);
        var done = new TaskCompletionSource<bool>();
        updater.DownloadComplete += (_, e) => done.TrySetResult(e.Successful);
        bool needed = await updater.CheckForUpdates();
        return (needed, needed ? await done.Task.WaitAsync(TimeSpan.FromSeconds(30)) : null);
    }

    [Fact]
    public async Task UpdateCheckDownloadsTheNewestInstallerForThisOSAndTheSignatureCheckRefusesIt()
    {
        var software = new SoftwareInfo { Name = "SafeEar", Id = Guid.NewGuid(), Executable = "SafeEar.exe",
            InstallPath = SmsTestEnv.Install(Path.Combine(Data, "SafeEar"), "SafeEar") };

        var (needed, successful) = await Check(software);

        Assert.True(needed);
        Assert.False(successful);
        // Only the 2.0 installer is saved, and no update XML is written for the software after the
        // refused download.
        Assert.Equal("installer 2.0", File.ReadAllText(Const.UPDATE_PATH + "SafeEar_2.0.0.0.exe"));
        Assert.False(File.Exists(Const.UPDATE_PATH + "SafeEar_3.0.0.0.exe"));
        Assert.False(File.Exists(Const.UPDATE_PATH + software.Id + ".xml"));
    }

    [Fact]
    public async Task UpdateCheckRejectsAnInstallerWhoseHashDiffers()
    {
        SmsTestEnv.Put("Beta/Tonic_2.0.0.0.exe", "installer 2.0");
        // maxosversion is one major version above this system's, so the installer applies here,
        // while the hash of "other" cannot match "installer 2.0".
        SmsTestEnv.Put("Beta/Tonic.json", "{\"installers\":[{\"version\":\"2.0.0.0\",\"minosversion\":\"0.0\",\"maxosversion\":\"" +
            new Version(SmsTestEnv.OS.Major + 1, 0) + "\",\"hash\":\"" + SmsTestEnv.Md5("other") + "\",\"installer\":\"Tonic_2.0.0.0.exe\"}]}");
        var software = new SoftwareInfo { Name = "Tonic", Id = Guid.NewGuid(), Executable = "Tonic.exe", UpdateChannel = Channel.Beta,
            InstallPath = SmsTestEnv.Install(Path.Combine(Data, "Tonic"), "Tonic") };

        var (needed, successful) = await Check(software);

        Assert.True(needed);
        Assert.False(successful);
        Assert.False(File.Exists(Const.UPDATE_PATH + "Tonic_2.0.0.0.exe"));
    }

    [Fact]
    public async Task UpdateCheckReportsAFailureWhenTheInstallerCannotBeSaved()
    {
        SmsTestEnv.Put("Beta/Vessel_2.0.0.0.exe", "installer 2.0");
        // This manifest has no hash, so the failure can only come from saving the file.
        SmsTestEnv.Put("Beta/Vessel.json", "{\"installers\":[{\"version\":\"2.0.0.0\",\"minosversion\":\"0.0\",\"maxosversion\":\"" +
            new Version(SmsTestEnv.OS.Major + 1, 0) + "\",\"installer\":\"Vessel_2.0.0.0.exe\"}]}");
        // A folder where the installer is saved: File.Create fails.
        Directory.CreateDirectory(Const.UPDATE_PATH + "Vessel_2.0.0.0.exe");
        var software = new SoftwareInfo { Name = "Vessel", Id = Guid.NewGuid(), Executable = "Vessel.exe", UpdateChannel = Channel.Beta,
            InstallPath = SmsTestEnv.Install(Path.Combine(Data, "Vessel"), "Vessel") };

        // Needed is true, but the download reports failure.
        Assert.Equal((true, false), await Check(software));
    }

    [Fact]
    public async Task FirmwareMirrorDownloadsEachGroupsFiles()
    {
        string file = Path.Combine(Data, "Contoso Instruments", "Firmware", "CUP7", "CUP7_2000234_1.2.cup7");
        // 1.3 is no longer listed: removed from the family folder.
        File.WriteAllText(Directory.CreateDirectory(Path.GetDirectoryName(file)).FullName + "/CUP7_2000234_1.3.cup7", "firmware 1.3");
        // 1.1's hash never matches: 1.2, listed after it, is downloaded all the same.
        SmsTestEnv.Put("Firmware/CUP7/CUP7_2000234_1.1.cup7", "firmware 1.1");
        // The manifest lists 1.1 with a wrong hash and 1.2 with its true hash, in that order.
        SmsTestEnv.Put("Firmware/CUP7.json", "{\"firmware\":[{\"file\":\"CUP7_2000234_1.1.cup7\",\"hash\":\"" + SmsTestEnv.Md5("other") +
            "\"},{\"file\":\"CUP7_2000234_1.2.cup7\",\"hash\":\"" + SmsTestEnv.Md5("firmware 1.2") + "\"}]}");

        await FirmwareUpdater.Download();

        // The file is polled for after the await, so the check does not rely on Download having
        // written it by the time it returns.
        SmsTestEnv.WaitFor(() => File.Exists(file));
        Assert.Equal("firmware 1.2", File.ReadAllText(file));
        // For a device at 1.1, the single update offered is the mirrored 1.2 file.
        Assert.Equal(file, FirmwareUpdater.GetAvailableUpdates("CUP7", new Version(1, 1)).Single());
    }
}
