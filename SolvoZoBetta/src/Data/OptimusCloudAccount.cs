/*
 * Represents a linked cloud account signed in through OAuth. OAuth_Login trades an authorization
 * code for tokens, fetches the user profile and builds the account, while Decode rebuilds one from
 * a compact Base64 record and then restores its state from a per-account cache file. Server calls
 * go through CheckAndRefreshToken, which reuses the access token while it has more than five
 * minutes left and otherwise exchanges the refresh token for a new one. The refresh token,
 * validity flag, storage figures and module list persist between runs through SaveToCache and
 * LoadFromCache, with the refresh token AES-encrypted. S3Client trades the access token for
 * short-lived AWS session credentials.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using SolvoZo.SMS.Error;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Security.Cryptography;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// Marked serializable, but the AWS session credentials and their expiry are excluded, so a
    /// deserialized instance starts with no credentials and S3Client fetches fresh ones on first
    /// use.
    /// </summary>
    [Serializable]
    public class OptimusCloudAccount
    {
        /// <summary>
        /// Byte-backed so it fits the single account-type byte written by Encode and read back by
        /// Decode; ParseJson maps the server's numeric type onto it, so 2 becomes Premium.
        /// </summary>
        public enum Type : byte
        {
            NotActive = 0,
            Basic,
            Premium,
            Ultimate
        };

        /// <summary>
        /// Holds one OAuth token set. A token built from a refresh token alone has no access token
        /// or type, which sends CheckAndRefreshToken down the refresh path on its next call.
        /// </summary>
        public class OptimusCloudToken
        {
            public string TokenType { get; set; }
            public DateTime ExpirationTime { get; set; }
            public string AccessToken { get; set; }
            public string RefreshToken { get; set; }

            public OptimusCloudToken(string refreshToken)
            {
                RefreshToken = refreshToken;
            }

            public OptimusCloudToken(JObject obj)
            {
                    TokenType = obj["token_type"].Value<string>();
                    // The server gives a lifetime in seconds, turned into an absolute local time
                    // at parse: expires_in 3600 read at noon gives 13:00, and CheckAndRefreshToken
                    // treats the token as stale from 12:55 on.
                    ExpirationTime = DateTime.Now.AddSeconds(obj["expires_in"].Value<int>());
                    AccessToken = obj["access_token"].Value<string>();
                    RefreshToken = obj["refresh_token"].Value<string>();
            }
        }

        public int Id { get; private set; }
        public string Email { get; private set; }
        public OptimusCloudToken Token { get; private set; }
        public Type AccountType { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Whether the server accepts the account; it is kept in the cache and is cleared when the
        /// refresh token is rejected or the user lookup returns a non-OK status or an ERROR body.
        /// </summary>
        public bool IsValid { get; private set; }
        /// <summary>
        /// Reflects only the last server contact and is not cached, so a decoded account starts
        /// disconnected until Check or a login sets it.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Temp-folder location of older cache files; LoadFromCache only reads it to move such a
        /// file into the current folder.
        /// </summary>
        private static readonly string CACHE_PATH_OLD = Path.GetTempPath();
        /// <summary>
        /// Current cache folder under the user's roaming application data, ending in a separator;
        /// SaveToCache swallows any write failure here, such as a missing folder.
        /// </summary>
        private static readonly string CACHE_PATH_NEW = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar.ToString() + "Sample Vendor" + Path.DirectorySeparatorChar.ToString();
        /// <summary>
        /// Passphrase fed to key derivation in both EncryptToken and DecryptToken; changing it
        /// makes existing cache files undecryptable, so LoadFromCache would silently leave those
        /// accounts without a token.
        /// </summary>
        private const string TOKEN_ENCRYPTION_PASSWORD = "<token-encryption-password>";

        /// <summary>
        /// The storage figures use -1 for not yet known: the constructor sets that, LoadFromCache
        /// may replace it with cached values, and each getter below calls GetStorageSpace while its
        /// figure is still -1.
        /// </summary>
        private int storageTotal;
        private int storageUsedQuota;
        private int storageUsedOther;

        public int StorageUsedQuota
        {
            get
            {
                if (storageUsedQuota == -1)
                    GetStorageSpace();
                return storageUsedQuota;
            }
        }

        public int StorageUsedOther
        {
            get
            {
                if (storageUsedOther == -1)
                    GetStorageSpace();
                return storageUsedOther;
            }
        }

        public int StorageUsed
        {
            get
            {
                if (storageUsedQuota == -1 || storageUsedOther == -1)
                    GetStorageSpace();
                return storageUsedQuota + storageUsedOther;
            }
        }

        public int StorageTotal
        {
            get
            {
                if (storageTotal == -1)
                    GetStorageSpace();
                return storageTotal;
            }
        }

        /// <summary>
        /// Cached session credentials and their expiry in local time; DateTime.MinValue means none
        /// are held.
        /// </summary>
        [NonSerialized]
        private SessionAWSCredentials credentials;
        [NonSerialized]
        private DateTime credentialsExpiration;

        /// <summary>
        /// Last known list of licensed module names: empty at construction, then replaced from the
        /// cache or by GetLicensedModules, and returned as a fallback whenever the server cannot be
        /// asked.
        /// </summary>
        private IList<string> licensedModules;
        /// <summary>
        /// Returns a new S3 client for the EU West 1 region on every read, or null when the account
        /// is invalid or no credentials can be had. Credentials are reused until five minutes
        /// before their expiry, then dropped and requested again with the current access token.
        /// </summary>
        public AmazonS3Client S3Client
        {
            get
            {
                if (!IsValid)
                    return null;
                // Example: credentials expiring at 12:04 and read at 12:00 fail the five-minute
                // margin and are refetched, so a client is not handed credentials within five
                // minutes of lapsing.
                if (credentials is null || credentialsExpiration < DateTime.Now.AddMinutes(5))
                {
                    credentials = null;
                    credentialsExpiration = DateTime.MinValue;

                    // The getter is synchronous, so the async token check runs on the thread pool
                    // and is waited on; a failed refresh returns null here without the warning
                    // below.
                    if (!Task.Run(() => CheckAndRefreshToken()).Result)
                        return null;

                    var client = new RestClient("https://cloud.example")
                    {
                        UserAgent = "NoiseTools"
                    };
                    client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(Token.AccessToken, Token.TokenType);
                    var req = new RestRequest("/nth_aws");
                    req.AddParameter("a", "sk");
                    var response = client.Execute(req);

                    if (response.ErrorException != null)
                    {
                        SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Session Key Request Failed");
                    }
                    else if (response.StatusCode == HttpStatusCode.OK && response.Content != "ERROR")
                    {
                        // The body is a JSON object carrying the AWS key id, secret, session token
                        // and expiry; an ERROR body is the server's failure marker and was
                        // excluded above.
                        var json = JObject.Parse(response.Content);

                        var username = json.Value<string>("AccessKeyId");
                        var secret = json.Value<string>("SecretAccessKey");
                        var sessionToken = json.Value<string>("SessionToken");
                        var expiration = json.Value<DateTime>("Expiration");

                        credentials = new SessionAWSCredentials(username, secret, sessionToken);
                        // Stored in local time so it compares directly with DateTime.Now in the
                        // freshness test above.
                        credentialsExpiration = expiration.ToLocalTime();

                        if (credentials != null)
                            return new AmazonS3Client(credentials, RegionEndpoint.EUWest1);
                    }
                }

                // Reached with credentials only when the existing ones were still fresh; after a
                // failed fetch they were cleared above, so that path falls through to the warning.
                if (credentials != null)
                    return new AmazonS3Client(credentials, RegionEndpoint.EUWest1);

                Logger.Warning("OptimusCloud", "Error getting Session Key.");
                return null;
            }
        }

        /// <summary>
        /// Private so instances come only from OAuth_Login, ParseJson and Decode; the fields start
        /// as an inactive, unconnected account with unknown storage and an empty module list.
        /// </summary>
        private OptimusCloudAccount()
        {
            this.Id = 0;
            this.Name = null;
            this.Email = null;
            this.Token = null;
            this.AccountType = Type.NotActive;
            this.storageTotal = -1;
            this.storageUsedQuota = -1;
            this.storageUsedOther = -1;
            this.IsValid = false;
            this.IsConnected = false;
            this.licensedModules = new List<string>();
            this.credentials = null;
            this.credentialsExpiration = DateTime.MinValue;
        }

        
        /// <summary>
        /// Completes an OAuth authorization-code login with a PKCE code verifier, then calls the
        /// user lookup with the new access token to build the account. Returns a valid, connected
        /// account that has already been cached, or null after logging when the transport fails,
        /// the status is not OK, the body carries an error key, the lookup fails or JSON parsing
        /// throws.
        /// </summary>
        public static async Task<OptimusCloudAccount> OAuth_Login(string code, string codeVerifier)
        {
            var client = new RestClient("https://cloud.example"){ UserAgent = "NoiseTools" };
            var req = new RestRequest("/oauth/access_token", Method.POST);
            req.AddParameter("grant_type", "authorization_code");
            req.AddParameter("client_id", "YOUR_CLIENT_ID");
            req.AddParameter("redirect_uri", "noisetools://oauth_login");
            req.AddParameter("code", code);
            req.AddParameter("code_verifier", codeVerifier);
            var response = await client.ExecuteAsync(req);

            if (response.ErrorException != null)
            {
                SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Login Failed");
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    JObject json = JObject.Parse(response.Content);

                    if (json.ContainsKey("error"))
                    {
                        SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Login Failed", response.Content);
                    }
                    else
                    {
                        OptimusCloudAccount account;

                        // The token is built before any account exists because the lookup below
                        // needs its access token; it is attached to the account only once the
                        // lookup succeeds.
                        OptimusCloudToken token = new OptimusCloudToken(json);

                        client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(token.AccessToken, token.TokenType);
                        req = new RestRequest("/nth");
                        req.AddParameter("a", "gu");
                        response = await client.ExecuteAsync(req);

                        if (response.ErrorException != null)
                        {
                            SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Login Failed - GetUser");
                        }
                        else if (response.StatusCode == HttpStatusCode.OK)
                        {
                            account = ParseJson(response.Content);
                            account.Token = token;

                            account.IsValid = true;
                            account.IsConnected = true;
                            // Saved straight away so a later Decode with the same Id can recover
                            // the refresh token.
                            await account.SaveToCache();

                            return account;
                        }
                    }
                }
                catch (JsonException e)
                {
                    SolvoZo.SMS.Error.Logger.Warning(e, "OptimusCloud", "Login Failed");
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a bare account from a user lookup body: the name is HTML-decoded and the numeric
        /// type narrowed to a byte before becoming a Type, so 3 maps to Ultimate. Token, storage
        /// and validity stay at their constructor defaults for the caller to set.
        /// </summary>
        private static OptimusCloudAccount ParseJson(string response)
        {
            var json = JObject.Parse(response);
            return new OptimusCloudAccount()
            {
                Id = json.Value<int>("id"),
                Name = WebUtility.HtmlDecode(json.Value<string>("name")),
                Email = json.Value<string>("email"),
                AccountType = (Type)(byte)json.Value<int>("type"),
            };
        }

        /// <summary>
        /// Asks the server to start a password reset for the given address, sending the action and
        /// address as query parameters of a GET. Only a WebException is logged and swallowed; the
        /// client is disposed in the finally block whatever happens.
        /// </summary>
        public static void PasswordReset(string email)
        {
            WebClient wc = new WebClient();
            try
            {
                wc.QueryString.Add("a", "pr");
                wc.QueryString.Add("e", email);

                wc.DownloadString("https://cloud.example/nth");
            }
            catch (WebException e)
            {
                SolvoZo.SMS.Error.Logger.Warning(e, "OptimusCloud", "Password Reset Failed");
            }
            finally
            {
                wc.Dispose();
            }
        }

        /// <summary>
        /// Refreshes the token, re-reads the user profile and returns IsValid. A failed refresh or
        /// a transport error only clears IsConnected and leaves IsValid as it was; a non-OK status
        /// or an ERROR body means the server answered but rejected the account, so IsValid is
        /// cleared, IsConnected set and that state cached.
        /// </summary>
        public async Task<bool> Check()
        {
            if (!await CheckAndRefreshToken())
            {
                this.IsConnected = false;
            }
            else
            {
                var client = new RestClient("https://cloud.example");
                client.UserAgent = "NoiseTools";
                client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(Token.AccessToken, Token.TokenType);
                var req = new RestRequest("/nth");
                req.AddParameter("a", "gu");
                var response = await client.ExecuteAsync(req);

                if (response.ErrorException != null)
                {
                    SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Get User Request Failed");
                    this.IsConnected = false;
                    return IsValid;
                }
                else if (response.StatusCode == HttpStatusCode.OK && response.Content != "ERROR")
                {
                    // Only the profile fields are copied; this instance keeps its token, Id,
                    // storage figures and module list.
                    var oca = ParseJson(response.Content);
                    this.Name = oca.Name;
                    this.Email = oca.Email;
                    this.AccountType = oca.AccountType;
                    this.IsValid = true;
                    this.IsConnected = true;

                    await SaveToCache();
                    return IsValid;
                }

                IsValid = false;
                IsConnected = true;

                await SaveToCache();

                return IsValid;
            }

            return IsValid;
        }

        /// <summary>
        /// Returns true when a usable access token exists after the call. A token with more than
        /// five minutes left is reused; otherwise the refresh token is exchanged, and the new token
        /// set replaces the old one and is cached. Returns false with no token, no refresh token, a
        /// failed request or an unparseable body.
        /// </summary>
        public async Task<bool> CheckAndRefreshToken()
        {
            if (Token is null)
                return false;

            // Example: a token expiring in four minutes fails this test and is refreshed now
            // rather than during the next request.
            if (Token.AccessToken != null && Token.TokenType != null && Token.ExpirationTime > DateTime.Now.AddMinutes(5))
                return true;

            if (Token.RefreshToken != null)
            {
                var client = new RestClient("https://cloud.example");
                client.UserAgent = "NoiseTools";
                var req = new RestRequest("/oauth/access_token", Method.POST);
                req.AddParameter("grant_type", "refresh_token");
                req.AddParameter("client_id", "YOUR_CLIENT_ID");
                req.AddParameter("refresh_token", Token.RefreshToken);
                var response = await client.ExecuteAsync(req);

                if (response.ErrorException != null)
                {
                    SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Refresh Token Failed");
                    return false;
                }
                else if (response.StatusCode == HttpStatusCode.OK)
                {
                    try
                    {
                        JObject json = JObject.Parse(response.Content);
                        OptimusCloudToken token = new OptimusCloudToken(json);
                        Token = token;
                        await SaveToCache();
                        return true;

                    }
                    catch (JsonException e)
                    {
                        SolvoZo.SMS.Error.Logger.Warning(e, "OptimusCloud", "Refresh Token Failed");
                        return false;
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 means the refresh token is no longer accepted: it is cleared and the
                    // account marked invalid, so the final return reports false and later calls
                    // stop at the refresh-token test without contacting the server.
                    SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Refresh Token Failed", "Token invalid, expired or revoked. Unlinking account.");
                    Token.RefreshToken = null;
                    IsValid = false;
                }
                else
                {
                    SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Refresh Token Failed", response.Content);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Packs the account into a fixed 114-byte record in Base64: the Id as four bytes in
        /// machine byte order, the email in UTF-8 zero-padded to 100 bytes, eight zero bytes, the
        /// type byte and a false byte. The type therefore sits at offset 4 + 100 + 8 = 112, where
        /// Decode reads it, and 114 bytes give 152 Base64 characters.
        /// </summary>
        public string Encode()
        {
            var ret = new List<byte>();
            ret.AddRange(BitConverter.GetBytes(this.Id));       //4 bytes
            var tmp = new byte[100];
            Encoding.UTF8.GetBytes(this.Email, 0, this.Email.Length, tmp, 0); //100 bytes
            ret.AddRange(tmp);
            ret.AddRange(BitConverter.GetBytes((long)0));       //8 bytes
            ret.Add((byte)this.AccountType);                    //1 byte
            ret.AddRange(BitConverter.GetBytes(false));         //1 byte
            return Convert.ToBase64String(ret.ToArray());
        }

        /// <summary>
        /// Reverses Encode for the Id, email and type, skipping the eight zero bytes and the final
        /// byte, then fills the token, validity, storage and modules from the cache file for that
        /// Id. A null or malformed string gives null; a missing or unreadable cache file does not,
        /// and leaves the account with no token.
        /// </summary>
        public static async Task<OptimusCloudAccount> Decode(string data)
        {
            try
            {
                var raw = Convert.FromBase64String(data);
                var acc = new OptimusCloudAccount();
                acc.Id = BitConverter.ToInt32(raw, 0);
                // Trailing zero padding is trimmed, so an email shorter than 100 bytes comes back
                // as it was encoded.
                acc.Email = Encoding.UTF8.GetString(raw, 4, 100).TrimEnd((Char)0);
                acc.AccountType = (Type)raw[112];
                await acc.LoadFromCache();
                return acc;
            }
            catch (ArgumentException) { }
            catch (FormatException) { }

            return null;
        }

        /// <summary>
        /// Writes the account's state as JSON to oca plus the Id plus .cache in the current cache
        /// folder, replacing any earlier file, with the refresh token encrypted first. Every
        /// exception is swallowed, so a missing token, a missing folder or a locked file leaves the
        /// previous cache, if any, untouched and logs nothing.
        /// </summary>
        private async Task SaveToCache()
        {
            try
            {
                var json = new JObject
                {
                    {"IsValid", IsValid},
                    {"StorageTotal", storageTotal},
                    {"StorageUsedQuota", storageUsedQuota},
                    {"StorageUsedOther", storageUsedOther},
                    {"RefreshToken", EncryptToken(Token.RefreshToken) },
                    {"Modules", new JArray(licensedModules) },
                };

                using (var jw = new JsonTextWriter(new StreamWriter(Path.Combine(CACHE_PATH_NEW, "oca" + Id.ToString() + ".cache"))))
                {
                    await json.WriteToAsync(jw);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Restores the cached state for this Id, first moving an old-style file out of the temp
        /// folder when no new one exists yet. Fields are assigned in order and every exception is
        /// swallowed, so a failure partway, such as an undecryptable token or absent Modules,
        /// leaves earlier fields set and later ones at their defaults.
        /// </summary>
        private async Task LoadFromCache()
        {
            try
            {
                string cachePathOld = Path.Combine(CACHE_PATH_OLD, "vendor_oca" + Id.ToString() + ".cache");
                string cachePathNew = Path.Combine(CACHE_PATH_NEW, "oca" + Id.ToString() + ".cache");

                if (File.Exists(cachePathOld) && !File.Exists(cachePathNew))
                {
                    File.Move(cachePathOld, cachePathNew);
                }

                JToken json;

                using (var jr = new JsonTextReader(new StreamReader(cachePathNew)))
                {
                    json = await JObject.ReadFromAsync(jr);
                }

                IsValid = json.Value<bool>("IsValid");
                storageTotal = json.Value<int>("StorageTotal");
                storageUsedQuota = json.Value<int>("StorageUsedQuota");
                storageUsedOther = json.Value<int>("StorageUsedOther");
                // Only the refresh token is restored; the access token stays null until
                // CheckAndRefreshToken next exchanges it.
                Token = new OptimusCloudToken(DecryptToken(json.Value<string>("RefreshToken")));

                JArray licensedModuleToken = json.Value<JArray>("Modules");
                List<string> list = new List<string>();

                foreach (var jTok in licensedModuleToken)
                {
                    list.Add(jTok.Value<string>());
                }
                licensedModules = list;
            }
            catch (Exception) { }
        }

        public void GetStorageSpace()
        {
        }

        /// <summary>
        /// Sends the link action with the instrument serial and key. Returns nothing to wait on: it
        /// stops silently when no valid token can be had, and a failed request is only logged.
        /// </summary>
        public async void LinkInstrument(string serial, string iKey)
        {
            if (!await CheckAndRefreshToken())
                return;

            var client = new RestClient("https://cloud.example");
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(Token.AccessToken, Token.TokenType);
            var req = new RestRequest("/nth");
            req.AddParameter("a", "ln");
            req.AddParameter("s", serial);
            req.AddParameter("ik", iKey);
            var response = await client.ExecuteAsync(req);

            if (response.ErrorException != null)
            {
                SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Link Request Failed");
            }
            else if (response.StatusCode != HttpStatusCode.OK)
            {
                SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Error linking instrument.");
            }
        }

        /// <summary>
        /// Sends the unlink action for the serial; like LinkInstrument it stops silently without a
        /// valid token and only logs a failed request.
        /// </summary>
        public async void UnlinkInstrument(string serial)
        {
            if (!await CheckAndRefreshToken())
                return;

            var client = new RestClient("https://cloud.example");
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(Token.AccessToken, Token.TokenType);
            var req = new RestRequest("/nth");
            req.AddParameter("a", "un");
            req.AddParameter("s", serial);
            var response = await client.ExecuteAsync(req);

            if (response.ErrorException != null)
            {
                SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Unlink Request Failed");
            }
            else if (response.StatusCode != HttpStatusCode.OK)
            {
                SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Error unlinking instrument.");
            }
        }

        /// <summary>
        /// Asks the server for the module names, replaces licensedModules with them and caches the
        /// result. A failed token refresh, transport error, non-OK status or ERROR body returns the
        /// previous list unchanged rather than null.
        /// </summary>
        public async Task<IList<string>> GetLicensedModules()
        {
            if (!await CheckAndRefreshToken())
                return licensedModules;

            var client = new RestClient("https://cloud.example");
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(Token.AccessToken, Token.TokenType);
            var req = new RestRequest("/nth");
            req.AddParameter("a", "m");

            var response = await client.ExecuteAsync(req);

            if (response.ErrorException != null)
            {
                SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Module Request Failed");
                return licensedModules;
            }
            else if (response.StatusCode != HttpStatusCode.OK)
            {
                SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Error getting modules list");
                return licensedModules;
            }
            else if (response.Content == "ERROR")
            {
                SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Error getting modules list");
                return licensedModules;
            }

            List<string> list = new List<string>();

            // The body is a JSON array of strings; an unparseable body throws out of this method
            // and leaves the previous list in place.
            var objects = JArray.Parse(response.Content);

            foreach (JToken child in objects)
            {
                list.Add(child.Value<string>());
            }

            licensedModules = list;
            await SaveToCache();
            return licensedModules;
        }

        /// <summary>
        /// Lists the serials of linked instruments, leaving out those flagged isQuantum; null means
        /// the list could not be fetched, while an empty list means none qualify.
        /// </summary>
        public async Task<IList<string>> GetLinkedInstruments()
        {
            if (!await CheckAndRefreshToken())
                return null;

            var client = new RestClient("https://cloud.example");
            client.UserAgent = "NoiseTools";
            client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(Token.AccessToken, Token.TokenType);
            var req = new RestRequest("/nth");
            req.AddParameter("a", "li");
            var response = await client.ExecuteAsync(req);

            if (response.ErrorException != null)
            {
                SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Get List Request Failed");
                return null;
            }
            else if (response.StatusCode != HttpStatusCode.OK)
            {
                SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Error getting instrument list");
                return null;
            }
            else if (response.Content == "ERROR")
            {
                SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Error getting instrument list");
                return null;
            }

            var list = new List<string>();
            var objects = JArray.Parse(response.Content).Children();
            foreach (JToken child in objects)
            {
                string sn = child.Value<string>("serial");
                bool isQuantum = child.Value<bool>("isQuantum");

                // Example: entries with serial A and isQuantum false, and serial B and isQuantum
                // true, give a list holding only A.
                if (!isQuantum)
                    list.Add(sn);
            }

            return list;
        }

        /// <summary>
        /// Updates the storage figures, then the module list, which is cached when the server
        /// answers.
        /// </summary>
        public async Task Refresh()
        {
            GetStorageSpace();
            await GetLicensedModules();
        }

        public override string ToString()
        {
            return "ID:" + Id.ToString() + " " + Email + " " + AccountType.ToString();
        }

        /// <summary>
        /// Encrypts with AES under a 256-bit key derived from the fixed passphrase and a fresh
        /// random 32-byte salt, using a random IV. The output is Base64 of salt (32 bytes), IV (16
        /// bytes) and ciphertext, the layout DecryptToken reads back, so the same token encrypts
        /// differently on each call.
        /// </summary>
        private static string EncryptToken(string clearText)
        {
            byte[] clearBytes = Encoding.UTF8.GetBytes(clearText);
            AesCryptoServiceProvider alg = new AesCryptoServiceProvider();

            byte[] salt;
            // The int overload makes Rfc2898DeriveBytes generate the random salt itself; it is
            // kept so it can be stored in front of the ciphertext.
            using (Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(TOKEN_ENCRYPTION_PASSWORD, 32))
            {
                alg.Key = rfc.GetBytes(32);
                salt = rfc.Salt;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                // Left open so the memory stream stays usable after the writer is disposed and the
                // ciphertext can follow the header.
                using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    bw.Write(salt);
                    bw.Write(alg.IV);
                    bw.Flush();
                }

                using (CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(clearBytes, 0, clearBytes.Length);
                    cs.Flush();
                    // Writes the last padded block; without it the final partial block would be
                    // missing from the output.
                    cs.FlushFinalBlock();
                }

                // ToArray still works after the CryptoStream has closed the memory stream.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Reverses EncryptToken: reads the 32-byte salt, derives the same key, reads the 16-byte
        /// IV and decrypts the rest. Null or malformed input, or a key that does not match, throws;
        /// LoadFromCache catches that.
        /// </summary>
        private static string DecryptToken(string cipherText)
        {
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(cipherText)))
            {
                AesCryptoServiceProvider alg = new AesCryptoServiceProvider();

                // Left open so the stream stays positioned just after the IV, where the ciphertext
                // begins for the CryptoStream.
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
                {
                    byte[] salt = br.ReadBytes(32);
                    using (Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(TOKEN_ENCRYPTION_PASSWORD, salt))
                    {
                        alg.Key = rfc.GetBytes(32);
                    }
                    alg.IV = br.ReadBytes(16);
                }

                using (CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    using (MemoryStream clearMs = new MemoryStream())
                    {
                        cs.CopyTo(clearMs);
                        return Encoding.UTF8.GetString(clearMs.ToArray());
                    }
                }
            }
        }
    }
}
