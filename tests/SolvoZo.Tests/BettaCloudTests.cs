using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using SolvoZo.Betta.Cloud;
using SolvoZo.Tests;
using Xunit;
using static SolvoZo.Betta.Cloud.OptimusCloud;

/// <summary>
/// The 004 cloud client against the cloud service stand-in (stubs/cloud-service, started by .ci/run on
/// 127.0.0.1:7071) and azurite (127.0.0.1:10000). The settings are set, unless given, before the cloud
/// classes read them. The account cache goes to a temporary application data folder.
/// </summary>
public class BettaCloudTests
{
    /// <summary>
    /// Read after Init has run. Setting then returns the value already in the environment, and the
    /// default applies only if nothing set one.
    /// </summary>
    static readonly string Service = Setting("OPTIMUS_CLOUD_SERVICE_URL", "http://127.0.0.1:7071");

    /// <summary>
    /// A module initializer runs once, before any type of this assembly is used, so the cloud
    /// classes see these settings whatever order the tests run in.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        foreach (var name in new[] { "OPTIMUS_PORTAL_URL", "OPTIMUS_FUNCTIONS_URL", "OPTIMUS_CLOUD_SERVICE_URL" })
        {
            Setting(name, "http://127.0.0.1:7071");
        }
        Setting("OPTIMUS_BLOB_URL", "http://127.0.0.1:10000/devstoreaccount1");
        // On Linux, .NET resolves the application data folder from XDG_CONFIG_HOME, so the account
        // cache lands in this temporary folder and not in the user's own.
        string config = Directory.CreateTempSubdirectory("betta-cloud").FullName;
        Directory.CreateDirectory(Path.Combine(config, "Northwind Acoustics"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    /// <summary>
    /// Keeps an existing environment value and sets the default only when none is set. Either way
    /// it returns the effective value, so CI can point the tests at another host.
    /// </summary>
    static string Setting(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, Environment.GetEnvironmentVariable(name) ?? value);
        return Environment.GetEnvironmentVariable(name);
    }

    /// <summary>The browser part of the sign-in: the service's page sends the app a code for its PKCE challenge.</summary>
    public static async Task<OptimusCloudAccount> SignIn(string verifierSent = null)
    {
        // 32 random bytes give 43 base64url characters, the minimum verifier length PKCE allows.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The challenge is base64url(SHA-256(verifier)), as the S256 method requires.
        var page = await http.GetAsync($"{Service}/oauth/authorize?response_type=code&client_id=YOUR_CLIENT_ID&redirect_uri=noisetools://oauth_login" +
            $"&code_challenge={Base64Url(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)))}&code_challenge_method=S256&login_hint={Guid.NewGuid():N}@example.com");
        // A caller-given verifier replaces the real one, so the service's refusal of a mismatched
        // verifier can be tested.
        return await OptimusCloudAccount.OAuth_Login(HttpUtility.ParseQueryString(page.Headers.Location.Query)["code"], verifierSent ?? verifier);
    }

    /// <summary>
    /// Base64url without padding. For example, bytes FB FF encode as "+/8=", which becomes "-_8".
    /// </summary>
    static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// WriteAllText writes UTF-8 without a BOM, so the ASCII content's length is the file size the
    /// store reports: "measurement one" is 15 bytes.
    /// </summary>
    public static string TempFile(string content)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task CloudAccountSignsInChecksRefreshesAndComesBackFromItsCache()
    {
        // A verifier that does not match the challenge must yield no account.
        Assert.Null(await SignIn("not the verifier of the challenge"));
        var account = await SignIn();
        Assert.True(account.IsValid && account.IsConnected);
        Assert.Equal(OptimusCloudAccount.Type.Basic, account.AccountType);

        Assert.True(await account.Check());
        Assert.Empty(account.LicensedModules);
        // A new Basic account starts with 1 GiB (1073741824 bytes) of storage and none used.
        Assert.Equal(1L << 30, account.StorageTotal);
        Assert.Equal(0, account.StorageUsed);

        // an access token about to expire is refreshed with the refresh token
        string access = account.Token.AccessToken;
        // An expiry of now makes the token count as expiring, which forces a refresh.
        account.Token.ExpirationTime = DateTime.Now;
        Assert.True(await account.CheckAndRefreshToken());
        Assert.NotEqual(access, account.Token.AccessToken);

        // the encoded account comes back with what the cache file kept
        var decoded = await OptimusCloudAccount.Decode(account.Encode());
        Assert.Equal((account.Id, account.Email, account.AccountType), (decoded.Id, decoded.Email, decoded.AccountType));
        Assert.True(decoded.IsValid);
        Assert.Equal(1L << 30, decoded.StorageTotal);
        // The cache keeps no access token, so Check has to obtain one with the refresh token.
        Assert.Null(decoded.Token.AccessToken);
        Assert.True(await decoded.Check());
        Assert.Equal(account.Name, decoded.Name);

        // the decoded copy used the refresh token, so the service no longer knows the first one
        account.Token.ExpirationTime = DateTime.Now;
        // The decoded copy's refresh spent the shared refresh token, so the original account's
        // refresh fails and leaves it invalid.
        Assert.False(await account.CheckAndRefreshToken());
        Assert.False(account.IsValid);
        Assert.Null(account.Token.RefreshToken);
        // Bad input yields null and does not throw.
        Assert.Null(await OptimusCloudAccount.Decode("not base64"));
    }

    [Fact]
    public async Task CloudFileStoreUploadsListsLocksSharesAndDeletes()
    {
        var account = await SignIn();

        LinkInstrument(account, "SN100", "key100");
        LinkInstrument(account, "SN200", "key200");
        // The link and unlink calls are not awaited, so the list is polled until it shows their
        // effect.
        SmsTestEnv.WaitFor(() => GetLinkedInstruments(account).Result.Count == 2);
        UnlinkInstrument(account, "SN100");
        SmsTestEnv.WaitFor(() => GetLinkedInstruments(account).Result.SequenceEqual(new[] { "SN200" }));

        var id = Guid.NewGuid();
        var time = new DateTime(2024, 5, 3, 10, 15, 0, DateTimeKind.Utc);
        var file = new CloudMeasurementItem(TempFile("measurement one"), id + ".mtp", FileType.Measurement, FileReason.Share, time, "one.mtp")
        {
            MeasName = "Site A", MeasTime = time, MeasInstrument = "SN200", IncludeAudio = true,
            Groups = new List<CloudMeasurementItem.Group> { new() { UniqueId = id, Name = "Nights", Notes = "é" } },
        };
        string local = file.LocalFile;
        Assert.True(await UploadFile(account, file));
        // A successful upload removes the local file.
        Assert.False(File.Exists(local));
        Assert.True(await account.Check());   // the cache keeps the storage usage it read
        Assert.Equal(15L, (await OptimusCloudAccount.Decode(account.Encode())).StorageUsed);

        var listed = ListFiles<CloudMeasurementItem>(account, FileType.Measurement).Single();
        Assert.Equal((id, "one.mtp", 15L, FileReason.Share, "Site A", "SN200", true), (listed.UniqueId, listed.FriendlyName, listed.Size, listed.Reason, listed.MeasName, listed.MeasInstrument, listed.IncludeAudio));
        Assert.Equal(time, listed.MeasTime);
        // A non-ASCII note must survive the metadata round trip.
        Assert.Equal("é", listed.Groups.Single().Notes);
        Assert.Equal(15L, (await GetUsedSpace(account)).sizeList.Single(x => x.Item1 == "Measurement").Item2);

        // while it is locked, only an upload that holds the lease overwrites it
        Assert.True(await LockFile(account, listed));
        listed.LocalFile = TempFile("measurement one, longer");
        string leaseId = listed.LeaseId;
        listed.LeaseId = null;
        Assert.False(await UploadFile(account, listed));
        listed.LeaseId = leaseId;
        listed.Size = new FileInfo(listed.LocalFile).Length;
        Assert.True(await UploadFile(account, listed));
        UnlockFile(account, listed);
        SmsTestEnv.WaitFor(() => listed.LeaseId == null);
        // The overwrite replaces the blob, so usage becomes 23 rather than 15 + 23.
        Assert.Equal(23L, (await GetUsedSpace(account)).sizeList.Single(x => x.Item1 == "Measurement").Item2);

        listed.Expires = time.AddDays(30);
        UpdateExpiry(account, listed);
        // A fresh item built from the key only is polled until CheckFile reads back the new
        // expiry.
        var check = new CloudMeasurementItem(listed.Key, FileType.Measurement);
        SmsTestEnv.WaitFor(() => CheckFile(account, check).Result && check.Expires == time.AddDays(30));

        // With LocalFile cleared, the download picks its own file and stores the path there.
        check.LocalFile = null;
        Assert.True(await DownloadFile(account, check));
        Assert.Equal("measurement one, longer", File.ReadAllText(check.LocalFile));

        // the share link opens the portal, which hands it to the app; the app downloads the files
        var link = await GetShareLink(account, new[] { new ShareInfo { Name = "Site A", Time = time, UniqueId = id, Type = FileType.Measurement } });
        Assert.StartsWith(Environment.GetEnvironmentVariable("OPTIMUS_PORTAL_URL") + "/share/", link.ToString());
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The portal answers the share link with a redirect to the app's noisetools address.
        // GetSharedFiles downloads what that address names.
        var appLink = (await http.GetAsync(link)).Headers.Location;
        Assert.Equal("noisetools", appLink.Scheme);
        var shared = await GetSharedFiles(appLink);
        Assert.Equal("measurement one, longer", File.ReadAllText(shared.Single()));

        // Deleting with a marker keeps a listed entry of size 0. The second delete removes it
        // entirely, and the share then yields no files.
        Assert.True(await DeleteFile(account, check, leaveMarker: true));
        Assert.Equal(0L, ListFiles<CloudMeasurementItem>(account, FileType.Measurement).Single().Size);
        Assert.True(await DeleteFile(account, check));
        Assert.Empty(ListFiles<CloudMeasurementItem>(account, FileType.Measurement));
        Assert.Equal(0L, (await GetUsedSpace(account)).sizeList.Single(x => x.Item1 == "Measurement").Item2);
        Assert.Empty(await GetSharedFiles(appLink));

        // a token the service refuses gives no link
        account.Token.AccessToken = "refused";
        Assert.Null(await GetShareLink(account, new[] { new ShareInfo { Name = "Site A", Time = time, UniqueId = id, Type = FileType.Measurement } }));
    }

    [Fact]
    public async Task CoreListsAndFetchesTheSettingsBackupsOfAnInstrument()
    {
        var account = await SignIn();
        // Two of the three times fall in May 2024, and they are not in time order.
        var times = new[] { new DateTime(2024, 5, 20, 8, 0, 0), new DateTime(2024, 5, 3, 17, 30, 0), new DateTime(2024, 6, 1, 9, 0, 0) };
        foreach (var time in times)
        {
            string zip = Path.GetTempFileName();
            // Update mode is used because GetTempFileName already created the empty file, and
            // Create mode would open it with CreateNew.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
            using (var entry = new StreamWriter(archive.CreateEntry("settings.bin").Open()))
            {
                entry.Write("settings of " + time.ToString("s"));
            }
            // The key is the serial number plus the backup time. For example, the first time gives
            // SN300/20240520080000.zip.
            Assert.True(await UploadFile(account, new CloudStorageItem(zip, $"SN300/{time:yyyyMMddHHmmss}.zip", FileType.Settings, FileReason.Automatic, time)));
        }
        // A backup of another instrument in the same month must not show up in SN300's list.
        Assert.True(await UploadFile(account, new CloudStorageItem(TempFile("other"), "SN400/20240504000000.zip", FileType.Settings, FileReason.Automatic, times[0])));

        var core = new BettaTestCore();
        // Without a cloud account the core lists nothing.
        Assert.Empty(core.ListCloudBackupSettings("SN300", 2024, 5));
        core.CloudAccount = account;
        // Only the May backups are listed, earliest first: 3 May and then 20 May. The June backup
        // is left out.
        Assert.Equal(new[] { times[1], times[0] }, core.ListCloudBackupSettings("SN300", 2024, 5));
        // A time that is off by one minute matches no backup.
        Assert.Null(core.GetCloudBackupSettings("SN300", times[0].AddMinutes(1)));

        using var backup = ZipFile.OpenRead(core.GetCloudBackupSettings("SN300", times[0]));
        Assert.Equal("settings of 2024-05-20T08:00:00", new StreamReader(backup.GetEntry("settings.bin").Open()).ReadToEnd());
    }
}
