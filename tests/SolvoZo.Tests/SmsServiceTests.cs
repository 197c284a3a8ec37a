using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using Azure.Storage.Blobs;
using Gibraltar.Agent;
using SolvoZo.SMS;
using SolvoZo.SMS.Data;
using Xunit;

namespace SolvoZo.Tests;

/// <summary>
/// One run of the service (Program.Main, no arguments) over its own folder until its first tick is done,
/// the state counter set to 720 so that every job of the tick is due.
/// </summary>
public sealed class SmsTick : IDisposable
{
    public readonly string Data = Path.Combine(SmsTestEnv.Root, "tick");
    public readonly string Sms;
    public readonly Guid Gone = Guid.NewGuid(), SafeEar = Guid.NewGuid(), Waiting = Guid.NewGuid();
    public readonly string SafeEarFolder, SmsInstall, Session;
    public readonly BlobContainerClient Container = SmsTestEnv.Azurite();
    readonly Process service;

    public SmsTick()
    {
        Sms = Path.Combine(Data, "Northwind Instruments", "SMS") + "/";
        Directory.CreateDirectory(Sms + "Software");
        Directory.CreateDirectory(Sms + "Updates");
        // An empty smsinfo.xml: the service rebuilds the default info and starts.
        File.WriteAllText(Sms + "smsinfo.xml", "");

        // Registered: one product whose folder is gone, one installed with a downloaded update waiting, one installed with extra jobs.
        Register(Gone, new SoftwareInfo { Name = "Gone", InstallPath = Path.Combine(Data, "Gone"), Executable = "Gone.exe" });
        Register(Waiting, new SoftwareInfo { Name = "Waiting", InstallPath = SmsTestEnv.Install(Path.Combine(Data, "Waiting"), "Waiting"), Executable = "Waiting.exe", InstallUpdates = false, SendUsageStatistics = false });
        File.WriteAllText(Sms + "Updates/" + Waiting + ".xml", "<update />");
        SafeEarFolder = SmsTestEnv.Install(Path.Combine(Data, "SafeEar"), "SafeEar", "#!/bin/sh\necho \"jobs ran: $1\"\n");
        Register(SafeEar, new SoftwareInfo { Name = "SafeEar", InstallPath = SafeEarFolder, Executable = "SafeEar.exe", HasExtraJobs = true });

        // A finished session of SafeEar, for the usage upload.
        Log.Initializing += (_, e) => e.Configuration.Publisher.ProductName = "SafeEar";
        Log.StartSession("test");
        Log.EndSession("test");
        Session = Directory.GetFiles(Path.Combine(SmsTestEnv.Loupe, "SafeEar")).Single();

        // The service's own update, downloaded before; CirrusSMS.exe starts this build.
        SmsInstall = SmsTestEnv.Install(Path.Combine(Data, "SMS"), "QuanoVia");
        File.WriteAllText(Sms + "Updates/" + Const.SMS_ID + ".xml",
            $"<update><installer>SMS_2.0.exe</installer><installPath>{SmsInstall}/</installPath></update>");
        Script(Sms + "Updates/SMS_2.0.exe", $"touch '{SmsInstall}/installer ran'");
        Script(Sms + "CirrusSMS.exe", $"exec dotnet exec --runtimeconfig '{AppContext.BaseDirectory}SolvoZo.Tests.runtimeconfig.json' '{AppContext.BaseDirectory}SolvoZoSMS.dll' \"$@\"");

        File.WriteAllText(Sms + "state.json", "{\"Counter\":720}");

        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The tests' runtime config: the test project takes Microsoft.Extensions.Hosting from the ASP.NET Core framework (for the SignalR hub), so its copy is not beside the service.
        foreach (string arg in new[] { "exec", "--runtimeconfig", Path.Combine(AppContext.BaseDirectory, "SolvoZo.Tests.runtimeconfig.json"), Path.Combine(AppContext.BaseDirectory, "SolvoZoSMS.dll") })
            info.ArgumentList.Add(arg);
        info.Environment["SMS_PROGRAM_DATA"] = Data;
        info.Environment["SMS_AZURE_URL"] = Container.Uri.ToString();
        info.Environment["SMS_AZURE_SAS_TOKEN"] = SmsTestEnv.Sas(Container);
        service = Process.Start(info);
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        SmsTestEnv.WaitFor(() => File.ReadAllText(Sms + "state.json") == "{\"Counter\":1}", 150);
    }

    void Register(Guid id, SoftwareInfo software)
    {
        using var file = File.Create(Sms + "Software/" + id + ".xml");
        new XmlSerializer(typeof(SoftwareInfo)).Serialize(file, software);
    }

    static void Script(string path, string command)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + command + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        service.Kill(true);
        service.Dispose();
    }
}

[Collection("Sms")]
public class SmsServiceTests : IClassFixture<SmsTick>
{
    readonly SmsTick tick;

    public SmsServiceTests(SmsTick tick)
    {
        this.tick = tick;
    }

    static string ServiceLog => SmsTestEnv.Log("CirrusSMS", "Service");

    [Fact]
    public void TickRunsTheDueJobsInTheCodesOrderAndResetsTheCounter()
    {
        string log = ServiceLog;
        int[] at = new[] { "Running Cleanup", "Packaging logs", "Running additional scheduled jobs", "Checking for updates", "Installing SMS updates" }
            .Select(m => log.IndexOf(m)).ToArray();

        Assert.DoesNotContain(-1, at);
        Assert.Equal(at.Order(), at);
        // The firmware file is written by a download the tick starts and does not wait for.
        SmsTestEnv.WaitFor(() => File.Exists(Path.Combine(tick.Data, "Contoso Instruments", "Firmware", "CUP7", "CUP7_2000234_1.2.cup7")));
        // The pipe server needs Windows ACLs: its failure is logged and the tick ran all the same.
        Assert.Contains("PlatformNotSupportedException", log);
        Assert.Contains("<Name>QuanoVia</Name>", File.ReadAllText(tick.Sms + "smsinfo.xml"));
    }

    [Fact]
    public void CleanupUnregistersSoftwareWhoseFolderIsGoneAndKeepsAPendingUpdate()
    {
        Assert.False(File.Exists(tick.Sms + "Software/" + tick.Gone + ".xml"));
        Assert.True(File.Exists(tick.Sms + "Updates/" + tick.Waiting + ".xml"));
        Assert.True(File.Exists(tick.Sms + "Software/" + tick.SafeEar + ".xml"));
    }

    [Fact]
    public void UsageSessionsArePackagedAndUploadedToAzureBlob()
    {
        SmsTestEnv.WaitFor(() => tick.Container.GetBlobs(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.None, "SafeEar/", default).Any());

        var blob = tick.Container.GetBlobs(Azure.Storage.Blobs.Models.BlobTraits.None, Azure.Storage.Blobs.Models.BlobStates.None, "SafeEar/", default).Single();
        Assert.EndsWith(".glp", blob.Name);
        using var zip = new ZipArchive(tick.Container.GetBlobClient(blob.Name).DownloadContent().Value.Content.ToStream());
        Assert.Equal(Path.GetFileName(tick.Session), zip.Entries.Single().Name);
        Assert.Contains("\"IsNew\":false", File.ReadAllText(tick.Session));
        Assert.Empty(Directory.GetFiles(tick.Sms + "Analytics/SafeEar"));
    }

    [Fact]
    public void ExtraJobsRunTheProductWithRunSMSJobsAndLogWhatItPrinted()
    {
        Assert.Contains("Process Output\tjobs ran: /RunSMSJobs", ServiceLog);
    }

    [Fact]
    public void ProductUpdateIsDownloadedAndStopsAtTheSignatureCheck()
    {
        // The download too finishes after the tick, which does not wait for it.
        SmsTestEnv.WaitFor(() => ServiceLog.Contains("problem downloading updates - Invalid Signiture"));
        Assert.Equal("installer 2.0", File.ReadAllText(tick.Sms + "Updates/SafeEar_2.0.0.0.exe"));
        Assert.False(File.Exists(tick.Sms + "Updates/" + tick.SafeEar + ".xml"));
        Assert.False(File.Exists(Path.Combine(tick.SafeEarFolder, "backup.zip")));
    }

    [Fact]
    public void SelfUpdateRunsTheExeInServiceModeWhichInstallsThroughUpdaterV2()
    {
        SmsTestEnv.WaitFor(() => SmsTestEnv.Log("CirrusSMS", "Updater").Contains("Session ended"));

        Assert.False(File.Exists(tick.Sms + "Updates/" + Const.SMS_ID + ".xml"));
        Assert.True(File.Exists(Path.Combine(tick.SmsInstall, "backup.zip")));
        Assert.False(File.Exists(tick.Sms + "Updates/SMS_2.0.exe"));
        Assert.False(File.Exists(Path.Combine(tick.SmsInstall, "installer ran")));
        Assert.Contains("Signiture Check Failed", SmsTestEnv.Log("CirrusSMS", "Updater"));
    }
}
