/*
 * Represents a signed-in cloud-service account and keeps its state between sessions. OAuth_Login
 * exchanges an authorization code for a token in SignIn, which then fetches the user, marks the
 * account valid and connected, and writes a per-account cache file. Check renews the token through
 * CheckAndRefreshToken, then reloads user details, storage usage and licensed modules through
 * OptimusCloud before saving the cache again. Encode packs only the Id, email and type into
 * Base64. Decode unpacks those fields and restores validity, storage figures, modules and the
 * encrypted refresh token from the cache. StorageContainer fetches SAS credentials on demand for
 * blob access.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Auth;
using Microsoft.Azure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SolvoZo.Betta.Cloud
{
	[Serializable]
	public class OptimusCloudAccount
	{
		/// <summary>
		/// Legacy cache folder; LoadFromCache moves an old cache file from here into CACHE_PATH_NEW
		/// once.
		/// </summary>
		private static readonly string CACHE_PATH_OLD = Path.GetTempPath();
		private static readonly string CACHE_PATH_NEW = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Northwind Acoustics" + Path.DirectorySeparatorChar;

		private const string TOKEN_ENCRYPTION_PASSWORD = "TOKEN_ENCRYPTION_PASSWORD_PLACEHOLDER";

		/// <summary>
		/// The environment variable overrides the built-in default service address when it is set.
		/// </summary>
		internal static readonly string CLOUD_SERVICE_URL = Environment.GetEnvironmentVariable("OPTIMUS_CLOUD_SERVICE_URL") ?? "https://cloud-service.example";

		public int Id { get; private set; }
		public string Email { get; private set; }
		public OptimusCloudToken Token { get; private set; }

		public enum Type : byte
		{
			NotActive = 0,
			Basic = 1,
			Premium = 2,
			Ultimate = 3
		}

		public Type AccountType { get; private set; }

		public string Name { get; private set; }

		public IList<string> LicensedModules { get; private set; }

		/// <summary>
		/// Pairs of (usage category, bytes); stays null until Check or LoadFromCache fills it, and
		/// the sums below need it set.
		/// </summary>
		private IList<Tuple<string, long>> storageUsage;
		private long storageQuotaTotal;
		/// <summary>
		/// Only the "Measurement" and "Share" categories count against the quota. For example, with
		/// a quota of 10, Measurement 2, Share 1 and Logs 3, StorageUsedQuota is 3,
		/// StorageUsedOther is 3, StorageUsed is 6 and StorageTotal is 13.
		/// </summary>
		public long StorageUsedQuota => storageUsage.Where(x => x.Item1 == "Measurement" || x.Item1 == "Share").Sum(x => x.Item2);
		public long StorageUsedOther => storageUsage.Where(x => x.Item1 != "Measurement" && x.Item1 != "Share").Sum(x => x.Item2);
		public long StorageUsed => storageUsage.Sum(x => x.Item2);
		/// <summary>
		/// Usage outside the quota is added to the total rather than subtracted from the quota.
		/// </summary>
		public long StorageTotal => storageQuotaTotal + StorageUsedOther;

		public bool IsValid { get; private set; }
		public bool IsConnected { get; private set; }

		/// <summary>
		/// Credentials are not serialized, so a deserialized account starts with null and fetches
		/// fresh ones on first access.
		/// </summary>
		[NonSerialized]
		private StorageCredentials credentials;
		[NonSerialized]
		private DateTime credentialsExpiration;

		public CloudBlobContainer StorageContainer
		{
			get
			{
				if (!IsValid)
				{
					return null;
				}

				// Renews the SAS credentials when none exist or fewer than five minutes remain;
				// the getter blocks on the async call so it can stay synchronous.
				if (credentials == null || credentialsExpiration < DateTime.Now.AddMinutes(5))
				{
					(credentials, credentialsExpiration) = Task.Run(() => OptimusCloud.GetContainerSasToken(this)).Result;
				}

				if (credentials != null)
				{
					CloudStorageAccount storage = new CloudStorageAccount(credentials, new Uri(OptimusCloud.BLOB_URL), null, null, null);
					CloudBlobClient client = storage.CreateCloudBlobClient();
					return client.GetContainerReference(StorageContainerName);
				}

				return null;
			}
		}

		/// <summary>
		/// Derived from Id alone, e.g. Id 42 gives "oca42"; the cache file name uses the same
		/// prefix.
		/// </summary>
		public string StorageContainerName => "oca" + Id.ToString();

		/// <summary>
		/// Starts every account as inactive, invalid and disconnected with an empty module list;
		/// factories then fill in what they know.
		/// </summary>
		private OptimusCloudAccount()
		{
			Id = 0;
			Name = null;
			Email = null;
			Token = null;
			AccountType = Type.NotActive;
			storageUsage = null;
			storageQuotaTotal = 0;
			IsValid = false;
			IsConnected = false;
			LicensedModules = new List<string>();
			credentials = null;
			credentialsExpiration = DateTime.MinValue;
		}

		/// <summary>
		/// Exchanges an OAuth authorization code together with its PKCE code verifier; the redirect
		/// URI must match the one used to obtain the code.
		/// </summary>
		public static async Task<OptimusCloudAccount> OAuth_Login(string code, string codeVerifier)
		{
			RestClient client = new RestClient(CLOUD_SERVICE_URL) { UserAgent = "NoiseTools" };
			RestRequest request = new RestRequest("/oauth/access_token", Method.POST);

			request.AddParameter("grant_type", "authorization_code");
			request.AddParameter("client_id", "YOUR_CLIENT_ID");
			request.AddParameter("redirect_uri", "noisetools://oauth_login");
			request.AddParameter("code", code);
			request.AddParameter("code_verifier", codeVerifier);

			return await SignIn(client, request);
		}

		/// <summary>
		/// Asks the service for a token with request (an OAuth grant), then for the user with that
		/// token; returns the signed-in account, or null.
		/// </summary>
		internal static async Task<OptimusCloudAccount> SignIn(RestClient client, RestRequest request)
		{
			IRestResponse response = await client.ExecuteTaskAsync(request);

			if (response.ErrorException != null)
			{
				SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Login Failed");
				return null;
			}

			if (response.StatusCode == HttpStatusCode.OK)
			{
				try
				{
					JObject jtoken = JObject.Parse(response.Content);

					if (jtoken.ContainsKey("error"))
					{
						SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Login Failed", response.Content);
						return null;
					}

					OptimusCloudToken token = new OptimusCloudToken(jtoken);
					// Later requests on this client carry the new access token as the
					// authorization header.
					client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(token.AccessToken, token.TokenType);
					// This is the same user request that Check sends.
					request = new RestRequest("/nth");
					request.AddParameter("a", "gu");

					response = await client.ExecuteTaskAsync(request);

					if (response.ErrorException != null)
					{
						SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Login Failed - GetUser");
						return null;
					}

					if (response.StatusCode == HttpStatusCode.OK)
					{
						// ParseJson leaves the token and status flags at their defaults, so they
						// are set here before the first cache write.
						OptimusCloudAccount oca = ParseJson(response.Content);

						oca.Token = token;
						oca.IsValid = true;
						oca.IsConnected = true;

						await oca.SaveToCache();

						return oca;
					}
				}
				catch (JsonException ex)
				{
					SolvoZo.SMS.Error.Logger.Warning(ex, "OptimusCloud", "Login Failed");
				}
			}

			// Reached on any non-OK status or a JsonException, so every failure yields null.
			return null;
		}

		private static OptimusCloudAccount ParseJson(string response)
		{
			JObject json = JObject.Parse(response);

			OptimusCloudAccount oca = new OptimusCloudAccount
			{
				Id = json.Value<int>("id"),
				Name = System.Net.WebUtility.HtmlDecode(json.Value<string>("name")),
				Email = json.Value<string>("email"),
				AccountType = (Type)json.Value<int>("type")
			};

			return oca;
		}

		public async Task<bool> Check()
		{
			// Without a usable token the account is only marked disconnected; IsValid keeps its
			// last (possibly cached) value.
			if (!(await CheckAndRefreshToken()))
			{
				IsConnected = false;
				return IsValid;
			}

			RestClient client = new RestClient(CLOUD_SERVICE_URL);
			client.UserAgent = "NoiseTools";
			client.Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(Token.AccessToken, Token.TokenType);
			RestRequest request = new RestRequest("/nth");
			request.AddParameter("a", "gu");

			IRestResponse response = await client.ExecuteTaskAsync(request);

			if (response.ErrorException != null)
			{
				SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Get User Request Failed");
				IsConnected = false;
				return IsValid;
			}
			else if (response.StatusCode == HttpStatusCode.OK && response.Content != "ERROR")
			{
				OptimusCloudAccount oca = ParseJson(response.Content);

				Name = oca.Name;
				Email = oca.Email;
				AccountType = oca.AccountType;
				IsValid = true;
				IsConnected = true;

				(storageUsage, storageQuotaTotal) = await OptimusCloud.GetUsedSpace(this);
				IList<string> modules = await OptimusCloud.GetLicensedModules(this);
				if (modules != null)
				{
					LicensedModules = modules;
				}

				await SaveToCache();

				return IsValid;
			}

			// The server answered but did not return the user, so the account is still reachable
			// but no longer valid.
			IsValid = false;
			IsConnected = true;
			await SaveToCache();
			return IsValid;
		}

		public async Task<bool> CheckAndRefreshToken()
		{
			if (Token == null)
			{
				return false;
			}

			// Keeps the same five-minute margin as StorageContainer, so a token about to expire is
			// renewed early.
			if (Token.AccessToken != null && Token.TokenType != null && Token.ExpirationTime > DateTime.Now.AddMinutes(5))
			{
				return true;
			}

			if (Token.RefreshToken != null)
			{
				RestClient client = new RestClient(CLOUD_SERVICE_URL);
				client.UserAgent = "NoiseTools";
				RestRequest request = new RestRequest("/oauth/access_token", Method.POST);

				request.AddParameter("grant_type", "refresh_token");
				request.AddParameter("client_id", "YOUR_CLIENT_ID");
				request.AddParameter("refresh_token", Token.RefreshToken);

				IRestResponse response = await client.ExecuteTaskAsync(request);

				if (response.ErrorException != null)
				{
					SolvoZo.SMS.Error.Logger.Warning(response.ErrorException, "OptimusCloud", "Refresh Token Failed");
					return false;
				}

				if (response.StatusCode == HttpStatusCode.OK)
				{
					try
					{
						OptimusCloudToken token = new OptimusCloudToken(JObject.Parse(response.Content));
						Token = token;
						await SaveToCache();
						return true;
					}
					catch (JsonException ex)
					{
						SolvoZo.SMS.Error.Logger.Warning(ex, "OptimusCloud", "Refresh Token Failed");
						return false;
					}
				}
				else if (response.StatusCode == HttpStatusCode.Unauthorized)
				{
					SolvoZo.SMS.Error.Logger.Warning("OptimusCloud", "Refresh Token Failed", "Token invalid, expired or revoked. Unlinking account.");
					// With the refresh token cleared, later calls skip the refresh and return
					// false until the user signs in again.
					Token.RefreshToken = null;
					IsValid = false;
					return false;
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
		/// Layout (114 bytes before Base64): Id at 0–3, UTF-8 email zero-padded to 100 bytes at
		/// 4–103, an eight-byte zero at 104–111, the type at 112 and a false flag at 113. An email
		/// longer than 100 UTF-8 bytes makes GetBytes throw.
		/// </summary>
		public string Encode()
		{
			List<byte> data = new List<byte>();
			data.AddRange(BitConverter.GetBytes(Id));
			byte[] email = new byte[100];
			Encoding.UTF8.GetBytes(Email, 0, Email.Length, email, 0);
			data.AddRange(email);
			data.AddRange(BitConverter.GetBytes((long)0));
			data.Add((byte)AccountType);
			data.AddRange(BitConverter.GetBytes(false));
			return Convert.ToBase64String(data.ToArray());
		}

		/// <summary>
		/// Reads back only the Id, email and type; invalid Base64 or a too-short array for the Id
		/// or email read returns null.
		/// </summary>
		public static async Task<OptimusCloudAccount> Decode(string data)
		{
			try
			{
				byte[] raw = Convert.FromBase64String(data);
				OptimusCloudAccount oca = new OptimusCloudAccount
				{
					Id = BitConverter.ToInt32(raw, 0),
					Email = Encoding.UTF8.GetString(raw, 4, 100).TrimEnd((char)0),
					AccountType = (Type)raw[112]
				};

				// Without a readable cache file the account keeps no Token, so a later Check
				// reports it as disconnected.
				await oca.LoadFromCache();

				return oca;
			}
			catch (ArgumentException)
			{
				return null;
			}
			catch (FormatException)
			{
				return null;
			}
		}

		/// <summary>
		/// Only the refresh token is stored, and it is encrypted; the access token is never cached,
		/// so it is refreshed after Decode. Any exception is swallowed, so a failed write never
		/// fails the caller.
		/// </summary>
		private async Task SaveToCache()
		{
			try
			{
				JObject json = new JObject
				{
					{ "IsValid", IsValid },
					{ "StorageQuotaTotal", storageQuotaTotal },
					{ "StorageUsage", new JArray(storageUsage?.Select(x => new JObject { { "Item1", x.Item1 }, { "Item2", x.Item2 } })) },
					{ "RefreshToken", EncryptToken(Token.RefreshToken) },
					{ "Modules", new JArray(LicensedModules) }
				};

				using (JsonTextWriter jw = new JsonTextWriter(new StreamWriter(Path.Combine(CACHE_PATH_NEW, "oca" + Id.ToString() + ".cache"))))
				{
					await json.WriteToAsync(jw);
				}
			}
			catch (Exception)
			{

			}
		}

		private async Task LoadFromCache()
		{
			try
			{
				string oldFile = Path.Combine(CACHE_PATH_OLD, "northwind_oca" + Id.ToString() + ".cache");
				string newFile = Path.Combine(CACHE_PATH_NEW, "oca" + Id.ToString() + ".cache");

				// An existing new-location file wins, and the old one is then left in place.
				if (File.Exists(oldFile) && !File.Exists(newFile))
				{
					File.Move(oldFile, newFile);
				}

				JToken json;

				using (JsonTextReader jr = new JsonTextReader(new StreamReader(newFile)))
				{
					json = await JToken.ReadFromAsync(jr); 
				}

				IsValid = json.Value<bool>("IsValid");
				// Only the refresh token is restored; AccessToken stays null, so
				// CheckAndRefreshToken will request a new one.
				Token = new OptimusCloudToken(DecryptToken(json.Value<string>("RefreshToken")));

				storageQuotaTotal = json.Value<long>("StorageQuotaTotal");
				JArray storageArray = json.Value<JArray>("StorageUsage");
				List<Tuple<string, long>> sUsage = new List<Tuple<string, long>>();

				foreach (JToken jt in storageArray)
				{
					sUsage.Add(Tuple.Create(jt.Value<string>("Item1"), jt.Value<long>("Item2")));
				}
				storageUsage = sUsage;

				JArray moduleArray = json.Value<JArray>("Modules");
				List<string> modules = new List<string>();

				foreach (JToken jt in moduleArray)
				{
					modules.Add(jt.Value<string>());
				}
				LicensedModules = modules;
			}
			catch (Exception)
			{
				return;
			}
		}


		public override string ToString()
		{
			return "ID:" + Id.ToString() + " " + Email + " " + AccountType.ToString();
		}

		/// <summary>
		/// Output is Base64 of a 32-byte random salt, the 16-byte IV, then AES ciphertext. The key
		/// is derived by PBKDF2 from the password and that salt.
		/// </summary>
		private static string EncryptToken(string clearText)
		{
			byte[] clearBytes = Encoding.UTF8.GetBytes(clearText);
			AesCryptoServiceProvider AES = new AesCryptoServiceProvider();
			byte[] salt;

			using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(TOKEN_ENCRYPTION_PASSWORD, 32))
			{
				AES.Key = deriveBytes.GetBytes(32);
				salt = deriveBytes.Salt;
			}

			using (MemoryStream ms = new MemoryStream())
			{
				// leaveOpen keeps the memory stream open for the CryptoStream that follows.
				using (BinaryWriter bw = new BinaryWriter(ms, Encoding.UTF8, true))
				{
					// BinaryWriter writes byte arrays without a length prefix, which is why
					// DecryptToken reads fixed sizes of 32 and 16 bytes.
					bw.Write(salt);
					bw.Write(AES.IV);
					bw.Flush();
				}

				using (CryptoStream cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
				{
					cs.Write(clearBytes, 0, clearBytes.Length);
					cs.Flush();
					cs.FlushFinalBlock();
				}

				// flushing doesn't write the final block so perform late conversion to byte array
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		/// <summary>
		/// Reverses EncryptToken: it reads the salt, re-derives the key, reads the IV and decrypts
		/// the rest. Corrupt input throws, and LoadFromCache catches the exception.
		/// </summary>
		private static string DecryptToken(string cipherText)
		{
			using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(cipherText)))
			{
				AesCryptoServiceProvider AES = new AesCryptoServiceProvider(); 

				using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
				{
					byte[] salt = br.ReadBytes(32);

					using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(TOKEN_ENCRYPTION_PASSWORD, salt))
					{
						AES.Key = deriveBytes.GetBytes(32);
					}

					AES.IV = br.ReadBytes(16);
				}

				using (CryptoStream cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Read))
				{
					using (MemoryStream output = new MemoryStream())
					{
						cs.CopyTo(output);
						return Encoding.UTF8.GetString(output.ToArray());
					}
				}
			}
		}


		/// <summary>
		/// Holds the values of an OAuth token response; a token rebuilt from cache has only
		/// RefreshToken set.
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
				// expires_in is in seconds from now, e.g. 3600 gives an expiry one hour after the
				// response is parsed.
				ExpirationTime = DateTime.Now.AddSeconds(obj["expires_in"].Value<int>());
				AccessToken = obj["access_token"].Value<string>();
				RefreshToken = obj["refresh_token"].Value<string>();
			}
		}
	}
}
