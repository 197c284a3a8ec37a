/*
 * Wraps the cloud side of the program: REST calls to a portal and to a functions host, all
 * authorised with the account's OAuth token, plus blob operations on the account's storage
 * container. Uploads and deletes report each size change to the functions host, so its usage
 * totals follow the blobs. LockFile stores a lease id on the item, UploadFile sends it as a lease
 * condition, and UnlockFile releases it and clears it. GetShareLink packs blob URLs and SAS tokens
 * into a compressed link, and GetSharedFiles unpacks such a link and downloads each blob to a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using SolvoZo.SMS.Error;
using Ionic.Zlib;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Core.Util;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;

namespace SolvoZo.Betta.Cloud {
    public static partial class OptimusCloud {

        /// <summary>
        /// Each endpoint can be overridden through an environment variable that is read once, at
        /// type initialisation; if the variable is unset, the built-in default is used.
        /// </summary>
        public static readonly String WEBSITE_URL        = Environment.GetEnvironmentVariable("OPTIMUS_PORTAL_URL") ?? "https://portal.example";
        public static readonly String AZURE_FUNCTIONS_URL = Environment.GetEnvironmentVariable("OPTIMUS_FUNCTIONS_URL") ?? "https://functions.example";
        /// <summary>
        /// GetSharedFiles uses only the scheme of this URL, which it puts in front of the
        /// scheme-less blob addresses in a share link.
        /// </summary>
        public static readonly String BLOB_URL           = Environment.GetEnvironmentVariable("OPTIMUS_BLOB_URL") ?? "https://optimusclouddata.blob.core.windows.net";

        #region Account Tasks

        /// <summary>
        /// Unlike the other account calls, this one uses the current token as it stands and does
        /// not call CheckAndRefreshToken first.
        /// </summary>
        public static async Task<IList<String>> GetLicensedModules(OptimusCloudAccount account) {
            var client = new RestClient(WEBSITE_URL);
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(account.Token.AccessToken,
                account.Token.TokenType);

            var request = new RestRequest("/nth", Method.GET);
            request.AddParameter("a", "m");
            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Module Request Failed");
                return null;
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Error getting modules list");
                return null;
            }
            // A 200 reply can still carry the literal body "ERROR"; it is treated like a transport
            // or status failure, and null is returned for all three.
            if (response.Content == "ERROR") {
                Logger.Warning("OptimusCloud", "Error getting modules list");
                return null;
            }

            var l = new List<String>();
            // The body must be a JSON array of strings; each element becomes one entry, in server
            // order.
            foreach (var item in JArray.Parse(response.Content)) {
                l.Add(item.Value<String>());
            }

            return l;
        }

        /// <summary>
        /// Returns null when the token cannot be refreshed or the request fails; an empty list
        /// means the request succeeded but gave no serials.
        /// </summary>
        public static async Task<IList<String>> GetLinkedInstruments(OptimusCloudAccount account) {
            if (await account.CheckAndRefreshToken() == false) {
                return null;
            }

            var client = new RestClient(WEBSITE_URL);
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(account.Token.AccessToken,
                account.Token.TokenType);

            var request = new RestRequest("/nth", Method.GET);
            request.AddParameter("a", "li");
            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Get List Request Failed");
                return null;
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Error getting instrument list");
                return null;
            }
            if (response.Content == "ERROR") {
                Logger.Warning("OptimusCloud", "Error getting instrument list");
                return null;
            }

            var l = new List<String>();
            // Each element is an object with "serial" and "isQuantum"; only serials whose
            // isQuantum is false are kept, so with [{A,false},{B,true}] the result is just [A].
            foreach (var item in JArray.Parse(response.Content).Children()) {
                var serial = item.Value<String>("serial");
                var isQuantum = item.Value<Boolean>("isQuantum");
                if (isQuantum == false) {
                    l.Add(serial);
                }
            }

            return l;
        }

        /// <summary>
        /// Being async void, it cannot be awaited and reports no result to the caller; failures
        /// appear only in the log.
        /// </summary>
        public static async void LinkInstrument(OptimusCloudAccount account, String serial, String iKey) {
            if (await account.CheckAndRefreshToken() == false) {
                return;
            }

            var client = new RestClient(WEBSITE_URL);
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(account.Token.AccessToken, account.Token.TokenType);

            var request = new RestRequest("/nth", Method.GET);
            request.AddParameter("a", "ln");
            // The serial and iKey travel as query parameters on a GET request.
            request.AddParameter("s", serial);
            request.AddParameter("ik", iKey);
            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Link Request Failed");
                return;
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Error linking instrument.");
            }
        }

        /// <summary>
        /// Same flow as LinkInstrument, with no key sent; the outcome is visible only in the log.
        /// </summary>
        public static async void UnlinkInstrument(OptimusCloudAccount account, String serial) {
            if (await account.CheckAndRefreshToken() == false) {
                return;
            }

            var client = new RestClient(WEBSITE_URL);
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(account.Token.AccessToken, account.Token.TokenType);

            var request = new RestRequest("/nth", Method.GET);
            request.AddParameter("a", "un");
            request.AddParameter("s", serial);
            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Unlink Request Failed");
                return;
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Error unlinking instrument.");
            }
        }
        #endregion

        #region Container and Sas Tokens

        /// <summary>
        /// Get connection details, required to access files on the users cloud space.
        /// </summary>
        /// <returns>A tuple with (the SAS credentials, the time when the SAS key will expire).</returns>
        public static async Task<(StorageCredentials sasCredentials, DateTime sasExpiry)> GetContainerSasToken(OptimusCloudAccount account) {
            var client = new RestClient(AZURE_FUNCTIONS_URL);
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(account.Token.AccessToken, account.Token.TokenType);

            var request = new RestRequest("/GetStorageKey", Method.GET);
            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Azure SAS Token Request Failed");
                return (null, DateTime.MinValue);
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Azure SAS Token Request Failed");
                return (null, DateTime.MinValue);
            }

            // The reply holds the SAS token string and its expiry; the expiry is converted to
            // local time before it is returned, and any failure gives (null, DateTime.MinValue).
            var json = JObject.Parse(response.Content);
            var expiration = json.Value<DateTime>("Expiration");
            var sas = new StorageCredentials(json.Value<String>("SasToken"));
            return (sas, expiration.ToLocalTime());
        }

        public static async Task<(IList<StorageCredentials> sasCredentials, DateTime sasExpiry)> GetBlobShareSasTokens(OptimusCloudAccount account, IList<String> blobNames) {
            var client = new RestClient(AZURE_FUNCTIONS_URL);
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(account.Token.AccessToken, account.Token.TokenType);

            var request = new RestRequest("/GetStorageKey", Method.GET);
            // Each blob name adds its own "b" query parameter, so two names give two repeated "b"
            // entries in one request.
            foreach (var blobName in blobNames) request.AddParameter("b", blobName, ParameterType.QueryString);
            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Azure SAS Token Request Failed");
                return (null, DateTime.MinValue);
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Azure SAS Token Request Failed");
                return (null, DateTime.MinValue);
            }

            var json = JObject.Parse(response.Content);
            var expiration = json.Value<DateTime>("expiration");
            // GetShareLink pairs these tokens with its blob names by index, so the array is read
            // in the order the server returns it.
            var jArrayTokens = json.Value<JArray>("sasTokens").Values<String>();
            var sas = new List<StorageCredentials>();
            foreach (var sasToken in jArrayTokens) {
                sas.Add(new StorageCredentials(sasToken));
            }
            return (sas, expiration.ToLocalTime());
        }
        #endregion

        #region File I/O Functions

        /// <summary>
        /// Makes two requests: per-type usage first, then the total quota. The second value of the
        /// tuple is that quota, not the sum of the usage list, and either request failing gives
        /// (null, 0).
        /// </summary>
        public static async Task<(IList<Tuple<String, Int64>> sizeList, Int64 totalSize)> GetUsedSpace(OptimusCloudAccount account) {
            var client = new RestClient(AZURE_FUNCTIONS_URL);
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(account.Token.AccessToken, account.Token.TokenType);


            var request = new RestRequest("/StorageSize/Usage", Method.GET);
            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Failed to get storage space");
                return (null, 0);
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Failed to get storage space");
                return (null, 0);
            }

            // Parse!
            var json = JArray.Parse(response.Content);
            var sizeList = new List<Tuple<String, Int64>>();
            foreach (var item in json.Children()) {
                // Sizes arrive as JSON strings and are parsed with Int64.Parse, so a non-numeric
                // size throws instead of returning (null, 0).
                sizeList.Add(Tuple.Create(item.Value<String>("name"), Int64.Parse(item.Value<String>("size"))));
            }

            request = new RestRequest("/StorageSize/Quota/TOTAL", Method.GET);
            response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Failed to get storage space");
                return (null, 0);
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Failed to get storage space");
                return (null, 0);
            }

            // Parse!
            var quotaSize = Int64.Parse(JObject.Parse(response.Content).Value<String>("size"));
            return (sizeList, quotaSize);
        }

        /// <summary>
        /// This function is used to adjust the file size for a file type (i.e. "Measurements") on the remote server.
        /// If an additive size then the value should be positive.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="fileType"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static async Task<Boolean> UpdateFileSize(OptimusCloudAccount account, FileType fileType, Int64 size) {
            var client = new RestClient(AZURE_FUNCTIONS_URL);
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(account.Token.AccessToken, account.Token.TokenType);


            // The enum name becomes the path segment, e.g. FileType.Measurement gives
            // "/StorageSize/Usage/Measurement".
            var request = new RestRequest($"/StorageSize/Usage/{fileType}", Method.PUT);
            // The value is sent as an addition, not an absolute size; DeleteFile passes a negative
            // length to subtract.
            request.AddJsonBody(new { usageAddition = size });
            var response = await client.ExecuteTaskAsync(request);
            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Cannot set file size on server");
                return false;
            }
            if (response.StatusCode != HttpStatusCode.OK) {
                Logger.Warning("OptimusCloud", "Cannot set file size on server");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uploads a file to the cloud. The file should be on disk (a local path is required). This function
        /// will update the file size of the CloudStorageItem object. If overwriting an existing file, then the
        /// size update will be relative to the existing file.
        /// </summary>
        /// <returns></returns>
        public static async Task<Boolean> UploadFile(OptimusCloudAccount account, CloudStorageItem file) {
            try {
                var blob = account.StorageContainer.GetBlockBlobReference(file.Key);

                // Since the file may be overwriting an existing file, calculate the new size change.
                var fileSizeDiff = file.Size;
                // ExistsAsync also fills blob.Properties, so Length is the stored size; replacing
                // a 1000-byte blob with a 1500-byte file reports +500, and a new blob reports its
                // full size.
                if (await blob.ExistsAsync()) {
                    fileSizeDiff -= blob.Properties.Length;
                }

                file.SetMetadataToBlob(blob);

                // When LockFile has set a lease id, the upload is made under that lease; without
                // one, no access condition is sent.
                AccessCondition accessCondition = null;
                if (file.LeaseId != null) {
                    accessCondition = AccessCondition.GenerateLeaseCondition(file.LeaseId);
                }

                await blob.UploadFromFileAsync(file.LocalFile, accessCondition, null, null);

                // The Boolean result is not checked, so the method still returns true when the
                // usage update fails.
                await UpdateFileSize(account, file.Type, fileSizeDiff);

                try {
                    // The local copy is removed only after a successful upload; a failed delete
                    // leaves the file on disk and does not change the result.
                    File.Delete(file.LocalFile);
                } catch (Exception) {
                    // Not a problem
                }

                return true;
            } catch (Exception e) {
                // Any exception in the lookup, upload or size update is logged and turns into
                // false.
                Logger.Exception(e, "OptimusCloud");
            }

            return false;
        }

        /// <summary>
        /// Delete a file from the cloud, and update the users file size.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static async Task<Boolean> DeleteFile(OptimusCloudAccount account, CloudStorageItem file, Boolean leaveMarker = false) {
            try {
                var blob = account.StorageContainer.GetBlockBlobReference(file.Key);
                // A missing blob is not an error: nothing is changed and true is returned.
                if (await blob.ExistsAsync()) {
                    var length = blob.Properties.Length;
                    // With a marker, the blob keeps its name but gets a "Deleted" timestamp in its
                    // metadata and empty content; without one, it is removed.
                    if (leaveMarker) {
                        blob.Metadata.Add("Deleted", DateTime.Now.ToString("yyyyMMddHHmmss"));
                        await blob.UploadTextAsync("");
                    } else {
                        await blob.DeleteAsync();
                    }

                    // The subtracted length comes from the blob properties that ExistsAsync filled
                    // in, read before the marker upload sets them to its own length of 0.
                    await UpdateFileSize(account, file.Type, -length);
                }
                return true;
            } catch (Exception e) {
                Logger.Exception(e, "OptimusCloud");
            }

            return false;
        }

        /// <summary>
        /// Download a file from the server. If LocalFile is null then a temporary file will be used.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static async Task<Boolean> DownloadFile(OptimusCloudAccount account, CloudStorageItem file) {
            try {
                // The temporary path is written back to the item before the download, so it stays
                // set even if the download then fails.
                if (file.LocalFile == null) {
                    file.LocalFile = Path.GetTempFileName();
                }

                var blob = account.StorageContainer.GetBlockBlobReference(file.Key);
                // FileMode.Create overwrites the file, which matters because GetTempFileName has
                // already created an empty file there.
                await blob.DownloadToFileAsync(file.LocalFile, FileMode.Create);

                return true;
            } catch (Exception e) {
                Logger.Exception(e, "OptimusCloud");
            }

            return false;
        }

        /// <summary>
        /// Check that a file at a certain key exists on the server, and get its metadata. The result of this function
        /// should be cashed.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public static async Task<Boolean> CheckFile(OptimusCloudAccount account, CloudStorageItem file) {
            try {
                var blob = account.StorageContainer.GetBlockBlobReference(file.Key);
                // False covers both a missing blob and an exception, so callers cannot tell the
                // two apart.
                if (await blob.ExistsAsync() == false) {
                    return false;
                }

                // ExistsAsync has already loaded the blob's properties and metadata, which is what
                // GetMetadataFromBlob reads from.
                file.GetMetadataFromBlob(blob);

                return true;
            } catch (Exception e) {
                Logger.Exception(e, "OptimusCloud");
            }

            return false;
        }

        /// <summary>
        /// Update the metadata in the cloud storage for a particular file. This function should be called after
        /// changing the expiry date of the file.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="file"></param>
        public static async void UpdateExpiry(OptimusCloudAccount account, CloudStorageItem file) {
            try {
                var blob = account.StorageContainer.GetBlockBlobReference(file.Key);
                if (await blob.ExistsAsync()) {
                    // Metadata.Add throws if the key exists, so the old value is removed first;
                    // Remove on a missing key simply returns false.
                    blob.Metadata.Remove("Expires");
                    // The round-trip "o" format keeps the full date, time and offset in a
                    // culture-independent form. If Expires is null, .Value throws and the catch
                    // only logs it.
                    blob.Metadata.Add("Expires", file.Expires.Value.ToString("o", CultureInfo.InvariantCulture));
                    await blob.SetMetadataAsync();
                }
            } catch (Exception e) {
                Logger.Exception(e, "OptimusCloud");
            }
        }

        public static List<T> ListFiles<T>(OptimusCloudAccount account, FileType type, String subdir = "") where T : CloudStorageItem, new() {
            var l = new List<T>();
            // Blobs are grouped by type name, e.g. type Measurement with subdir "A" lists
            // "Measurement/A".
            var path = type.ToString() + @"/" + subdir;
            // A non-flat listing returns only the immediate level; metadata is requested so
            // GetFromBlob can fill each item without another call.
            foreach (var item in account.StorageContainer.GetDirectoryReference(path).ListBlobs(false, BlobListingDetails.Metadata)) {
                var blob = (CloudBlockBlob) item;
                var obj = new T();
                obj.GetFromBlob(type, blob);
                l.Add(obj);
            }

            return l;
        }

        public static List<String> ListDirectories(OptimusCloudAccount account, FileType type) {
            var l = new List<String>();
            var path = type.ToString() + @"/";
            foreach (var item in account.StorageContainer.GetDirectoryReference(path).ListBlobs(false, BlobListingDetails.None)) {
                var dir = (CloudBlobDirectory) item;
                // A prefix such as "Measurement/Group1/" loses its trailing slash and keeps the
                // part after the last '/', giving "Group1".
                var name = dir.Prefix.TrimEnd('/');
                name = name.Substring(name.LastIndexOf('/') + 1);
                l.Add(name);
            }

            return l;
        }
        #endregion

        #region File Lock Functions

        /// <summary>
        /// Tries up to 12 times, 5 seconds apart, so a file held by someone else is waited on for
        /// about a minute before false is returned.
        /// </summary>
        public static async Task<Boolean> LockFile(OptimusCloudAccount account, CloudStorageItem file) {
            var count = 0;
            while (count < 12) {
                try {
                    var blob = account.StorageContainer.GetBlockBlobReference(file.Key);
                    // The lease lasts 60 seconds and is not renewed here; the id is kept on the
                    // item for UploadFile and UnlockFile.
                    file.LeaseId = await blob.AcquireLeaseAsync(TimeSpan.FromSeconds(60), null);
                    return true;
                } catch (Exception e) {
                    Logger.Exception(e, "OptimusCloud");
                }

                count++;
                await Task.Delay(5000);
            }

            return false;
        }

        /// <summary>
        /// Being async void, it cannot be awaited; LeaseId is cleared only after the release
        /// succeeds, so a failed release keeps the old id.
        /// </summary>
        public static async void UnlockFile(OptimusCloudAccount account, CloudStorageItem file) {
            try {
                var blob = account.StorageContainer.GetBlockBlobReference(file.Key);
                await blob.ReleaseLeaseAsync(AccessCondition.GenerateLeaseCondition(file.LeaseId));
                file.LeaseId = null;
            } catch (Exception e) {
                Logger.Exception(e, "OptimusCloud");
            }
        }
        #endregion

        #region Share Links

        /// <summary>
        /// Describes one measurement to share: Type and UniqueId build the blob path, while Name
        /// and Time are copied into the link payload.
        /// </summary>
        public class ShareInfo {
            public string Name { get; set; }
            public DateTime Time { get; set; }
            public Guid UniqueId { get; set; }
            public FileType Type { get; set; }
        }

        public static async Task<Uri> GetShareLink(OptimusCloudAccount account, IList<ShareInfo> measurements) {
            // Keeps host, port and path but drops the scheme, so each URL in the link starts
            // without one.
            var baseUri = account.StorageContainer.ServiceClient.BaseUri.GetComponents(UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped).TrimEnd('/');
            var containerUri = "/" + account.StorageContainerName + "/";

            // Get the blob URL and SAS token for all blobs.
            var blobNames = new List<String>();
            foreach (var info in measurements) {
                // Blob names follow "<Type>/<UniqueId>.mtp", and the same pattern is rebuilt below
                // so each name lines up with its token.
                var blobUri = info.Type.ToString() + "/" + info.UniqueId.ToString() + ".mtp";
                blobNames.Add(blobUri);
            }

            var (sasCredentials, sasExpiry) = await GetBlobShareSasTokens(account, blobNames);
            // A failed token request gives no link.
            if (sasCredentials == null) {
                return null;
            }
            var jArr = new List<Object>();
            // Token i is paired with measurement i, so this relies on the server returning one
            // token per name, in request order.
            for (int i = 0; i < measurements.Count; i++) {
                var blobUri = measurements[i].Type.ToString() + "/" + measurements[i].UniqueId.ToString() + ".mtp";
                var fullUri = baseUri + containerUri + blobUri + sasCredentials[i].SASToken;
                jArr.Add(new { name = measurements[i].Name, time = measurements[i].Time, url = fullUri });
            }
            var jObj = new { user = account.Name, expiry = sasExpiry, measurements = jArr };

            // The JSON is gzipped, Base64-encoded and then URL-escaped, because Base64 can contain
            // '+' and '/', which cannot appear raw in a path segment.
            var query = Convert.ToBase64String(GZipStream.CompressString(JsonConvert.SerializeObject(jObj)));
            return new Uri(WEBSITE_URL + "/share/" + Uri.EscapeDataString(query));
        }

        /// <summary>
        /// Download all measurements associated with a shared measurement.
        /// </summary>
        /// <param name="url"></param>
        /// <returns>A list of paths to all the downloaded files (on disk inside temporary location).</returns>
        public static async Task<IList<String>> GetSharedFiles(Uri url, Action<Int32> progress = null) {
            // The payload is the URI path without its leading slash; it is unescaped,
            // Base64-decoded and gunzipped, which reverses the steps in GetShareLink.
            var query = url.AbsolutePath.Substring(1);
            var query2 = Uri.UnescapeDataString(query);
            var data = Convert.FromBase64String(query2);
            var jsonStr = GZipStream.UncompressString(data);
            // Only the "url" of each measurement entry is read; names, times and the expiry in the
            // payload are ignored here.
            var measurements = JObject.Parse(jsonStr).Value<JToken>("measurements").Values<String>("url");
            var fileProgress = 0;
            var fileCount = measurements.Count();

            var l = new List<String>();
            foreach (var measurement in measurements) {
                try {
                    // The stored URL has no scheme, so the scheme of BLOB_URL is prefixed before
                    // the SAS URL is parsed.
                    var sasUri = new Uri(new Uri(BLOB_URL).Scheme + "://" + measurement);
                    var blob = new CloudBlockBlob(sasUri);
                    if (await blob.ExistsAsync()) {
                        Progress<StorageProgress> storageProgress = null;
                        if (progress != null) {
                            // The byte fraction is scaled by files done over total files, e.g.
                            // half of the second of two files gives 0.5 × 100 × 0.5 = 25.
                            storageProgress = new Progress<StorageProgress>(x =>
                                progress((Int32) ((Double) x.BytesTransferred / blob.Properties.Length * 100.0 *
                                                  ((Single) fileProgress / (Single) fileCount))));
                        }
                        var tempFile = Path.GetTempFileName();
                        await blob.DownloadToFileAsync(tempFile, FileMode.Create, new AccessCondition(),
                            new BlobRequestOptions(), new OperationContext(), storageProgress, CancellationToken.None);
                        l.Add(tempFile);
                    }
                } catch (StorageException e) {
                    Logger.Warning(e, "Warning.Cloud.Share", "Failed to download file.", measurement);
                }
                fileProgress++;
            }

            return l;
        }

        /// <summary>
        /// Given a shared measurement URL, download it, and return a string to the temp file name on disk.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public static async Task<String> GetSharedFile(Uri url, Action<Int32> progress = null) {
            CloudBlockBlob blob;

            try {
                // The first ten characters of the URL text are replaced by "https", and the rest
                // must form a full blob address with its SAS query.
                blob = new CloudBlockBlob(new Uri("https" + url.ToString().Substring(10)));
                if (await blob.ExistsAsync()) {
                    Progress<StorageProgress> storageProgress = null;
                    if (progress != null) {
                        // Progress is a plain percentage of this one blob, e.g. 3 MB of 12 MB
                        // reports 25.
                        storageProgress = new Progress<StorageProgress>(x => progress((Int32) ((Double) x.BytesTransferred / blob.Properties.Length * 100.0)));
                    }
                    var tempFile = Path.GetTempFileName();
                    await blob.DownloadToFileAsync(tempFile, FileMode.Create, new AccessCondition(), new BlobRequestOptions(), new OperationContext(), storageProgress, CancellationToken.None);

                    return tempFile;
                }
            } catch (StorageException e) {
                Logger.Warning(e, "Warning.Cloud.Share", "Failed to download file.", url.ToString());
                return null;
            }

            return null;
        }
        #endregion

        #region Types

        public enum FileReason {
            Automatic = 0,
            Manual = 1,
            FavouriteMeasurement = 2,
            FavouriteGroup = 3,
            Share = 4
        }

        /// <summary>
        /// The member names appear in blob paths and usage URLs through ToString, so renaming one
        /// changes where its files are stored and counted.
        /// </summary>
        public enum FileType {
            Measurement = 0,
            Calibration = 1,
            Temporary = 2,
            Settings = 3,
            AuditStore = 4
        }
        #endregion

    }
}
