using System;
using System.Net;
using System.Threading.Tasks;
using SolvoZo.SMS.Error;
using RestSharp;

namespace SolvoZo.Betta.Cloud {
    /// <summary>
    /// Sign-in with an email and a password, as the account dialog does it (beside the browser's
    /// OptimusCloudAccount.OAuth_Login), registration and password reset, on the cloud service.
    /// </summary>
    public static partial class OptimusCloud {

        /// <summary>
        /// Signs in with the service's password grant; returns the account, or null when the
        /// service refuses the email and password or cannot be reached.
        /// </summary>
        public static OptimusCloudAccount Login(String email, String password) {
            var client = new RestClient(OptimusCloudAccount.CLOUD_SERVICE_URL) { UserAgent = "NoiseTools" };
            var request = new RestRequest("/oauth/access_token", Method.POST);
            request.AddParameter("grant_type", "password");
            request.AddParameter("client_id", "YOUR_CLIENT_ID");
            request.AddParameter("username", email);
            request.AddParameter("password", password);

            // The dialog waits on the UI thread, so the sign-in runs on the thread pool.
            return Task.Run(() => OptimusCloudAccount.SignIn(client, request)).Result;
        }

        /// <summary>
        /// Registers a new account and signs it in. A password the service disallows throws an
        /// exception whose message is the service's answer, "BANNED" or "PWNED"; any other refusal
        /// gives null.
        /// </summary>
        public static OptimusCloudAccount Register(String email, String name, String password) {
            var client = new RestClient(OptimusCloudAccount.CLOUD_SERVICE_URL) { UserAgent = "NoiseTools" };
            var request = new RestRequest("/nth", Method.POST);
            request.AddParameter("a", "ru");
            request.AddParameter("e", email);
            request.AddParameter("n", name);
            request.AddParameter("p", password);
            IRestResponse response = client.Execute(request);

            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Register Failed");
                return null;
            }
            if (response.Content == "BANNED" || response.Content == "PWNED") {
                throw new Exception(response.Content);
            }
            return response.StatusCode == HttpStatusCode.OK && response.Content == "OK" ? Login(email, password) : null;
        }

        /// <summary>
        /// Asks the service to mail the account a link that sets a new password; returns whether
        /// the service knows the email.
        /// </summary>
        public static Boolean ResetPassword(String email) {
            var client = new RestClient(OptimusCloudAccount.CLOUD_SERVICE_URL) { UserAgent = "NoiseTools" };
            var request = new RestRequest("/nth", Method.GET);
            request.AddParameter("a", "pr");
            request.AddParameter("e", email);
            IRestResponse response = client.Execute(request);

            if (response.ErrorException != null) {
                Logger.Warning(response.ErrorException, "OptimusCloud", "Password Reset Failed");
            }
            return response.StatusCode == HttpStatusCode.OK && response.Content == "OK";
        }
    }
}
