/*
 * Builds the environment the SMS tests share as the test module loads: a fresh temporary root, an
 * HTTP listener on a free loopback port that serves files under Www, and the environment variables
 * that point the service at that server and those folders. Init then publishes a SafeEar release
 * catalog and a CUP7 firmware catalog whose hashes are MD5 digests of the files it writes. The
 * helpers install scripted products, open Azurite containers with write-only SAS tokens, read
 * Loupe logs as text, and poll until a condition holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Xunit;

namespace SolvoZo.Tests;

/// <summary>
/// Test classes that name this collection run one after another rather than in parallel.
/// </summary>
[CollectionDefinition("Sms")]
public class SmsCollection { }

/// <summary>
/// What the SMS tests share: a temporary root for the service's folders and the Loupe sessions, and a
/// static update server on 127.0.0.1 over <see cref="Www"/>. The settings are set before Const is read.
/// </summary>
static class SmsTestEnv
{
    /// <summary>
    /// The created folder gets a unique name under the system temp folder on each run.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("sms-tests").FullName;
    public static readonly string Www = Path.Combine(Root, "www");
    public static readonly string Loupe = Path.Combine(Root, "xdg", "Loupe");
    /// <summary>
    /// Only major and minor are kept; the catalog's OS ranges are built from this value.
    /// </summary>
    public static readonly Version OS = new Version(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);

    [ModuleInitializer]
    internal static void Init()
    {
        // Port 0 lets the OS pick a free loopback port; the probe is stopped so HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serve loops forever and is not awaited.
        Task.Run(() => Serve(listener));

        Environment.SetEnvironmentVariable("SMS_UPDATE_SERVER", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("SMS_PROGRAM_DATA", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "xdg"));
        // Deletion on exit is best effort: an IOException, such as one from a file still open, is
        // swallowed.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };

        // SafeEar: 3.0 is for another OS, 2.0 is the newest for this one.
        Put("Release/SafeEar_3.0.0.0.exe", "installer 3.0");
        // Entry reads each installer from Www to hash it, so every installer is written before the
        // catalog below.
        Put("Release/SafeEar_2.0.0.0.exe", "installer 2.0");
        Put("Release/SafeEar_1.5.0.0.exe", "installer 1.5");
        // With OS major 6, 3.0 covers 7.0 to 8.0, 2.0 covers 6.0 to 7.0, and 1.5 covers 0.0 to
        // 7.0.
        Put("Release/SafeEar.json", "{\"installers\":[" +
            Entry("3.0.0.0", new Version(OS.Major + 1, 0), new Version(OS.Major + 2, 0), "SafeEar_3.0.0.0.exe") + "," +
            Entry("2.0.0.0", new Version(OS.Major, 0), new Version(OS.Major + 1, 0), "SafeEar_2.0.0.0.exe") + "," +
            Entry("1.5.0.0", new Version(0, 0), new Version(OS.Major + 1, 0), "SafeEar_1.5.0.0.exe") + "]}");
        Put("Firmware/groups.json", "{\"groups\":[{\"name\":\"CUP7\"}]}");
        Put("Firmware/CUP7/CUP7_2000234_1.2.cup7", "firmware 1.2");
        // The hash matches the content written just above, so a download of this file verifies.
        Put("Firmware/CUP7.json", "{\"firmware\":[{\"file\":\"CUP7_2000234_1.2.cup7\",\"hash\":\"" + Md5("firmware 1.2") + "\"}]}");
    }

    /// <summary>
    /// Doubled braces are literal braces in the interpolated JSON.
    /// </summary>
    static string Entry(string version, Version minOS, Version maxOS, string installer) =>
        $"{{\"version\":\"{version}\",\"minosversion\":\"{minOS}\",\"maxosversion\":\"{maxOS}\",\"hash\":\"{Md5(File.ReadAllText(Path.Combine(Www, "Release", installer)))}\",\"installer\":\"{installer}\"}}";

    public static void Put(string path, string content)
    {
        path = Path.Combine(Www, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Gives the MD5 of the UTF-8 bytes as 32 lowercase hex characters.
    /// </summary>
    public static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    static async Task Serve(HttpListener listener)
    {
        while (true)
        {
            var context = await listener.GetContextAsync();
            // The request path is unescaped and taken relative to Www; a missing file gets a 404
            // with an empty body.
            string file = Path.Combine(Www, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
            if (File.Exists(file))
            {
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Closing the response sends it in both branches.
            context.Response.Close();
        }
    }

    /// <summary>An installed product: its exe is a script, its version comes from the .dll beside it (1.0.0.0).</summary>
    public static string Install(string folder, string name, string script = "#!/bin/sh\n")
    {
        Directory.CreateDirectory(folder);
        string exe = Path.Combine(folder, name + ".exe");
        File.WriteAllText(exe, script);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The overwrite flag lets a second install into the same folder succeed.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Loupe.dll"), Path.Combine(folder, name + ".dll"), true);
        return folder;
    }

    /// <summary>A new analytics container in the azurite emulator on its local port, reached with its public dev key.</summary>
    public static BlobContainerClient Azurite()
    {
        // A random container name keeps each fixture's blobs apart.
        var container = new BlobContainerClient(new Uri("http://127.0.0.1:10000/devstoreaccount1/analytics-" + Guid.NewGuid().ToString("N")),
            new StorageSharedKeyCredential("devstoreaccount1",
                "Eby8djF68fZOymErkQaUDKoiSdiMVHT9EHtVF86pTJU9HHzoVc5UWYiRs5R4dw/L4HSREFDoq/CQRLkqfkJDOg=="));
        container.CreateIfNotExists();
        return container;
    }

    /// <summary>
    /// The token grants only create and write for one hour; the leading '?' is stripped from the
    /// query.
    /// </summary>
    public static string Sas(BlobContainerClient container) =>
        container.GenerateSasUri(BlobContainerSasPermissions.Create | BlobContainerSasPermissions.Write, DateTimeOffset.UtcNow.AddHours(1)).Query.TrimStart('?');

    /// <summary>The Loupe sessions of a product (or of one of its applications), as text.</summary>
    public static string Log(string product, string application = "") =>
        string.Concat(Directory.GetFiles(Path.Combine(Loupe, product), "*.glf").Select(f => File.ReadAllText(f))
            .Where(t => t.Contains($"\"Application\":\"{application}")));

    /// <summary>
    /// Checks every 100 ms, at most seconds × 10 times; the default 30 gives up to 300 checks.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        for (int i = 0; i < seconds * 10 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        // Re-evaluating here lets a condition that turns true on the last sleep still pass.
        Assert.True(condition(), "timed out");
    }
}
