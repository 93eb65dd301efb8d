// Stands in for Firebase Auth REST (Identity Toolkit /v1/accounts:*), the secure-token service (/v1/token), the
// e-mail action links (/verify, /resetPassword), and Google OAuth for installed apps (/o/oauth2/v2/auth, /token,
// /oauth2/v2/userinfo, /v1/userinfo), playing the user who consents.
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    internal static class AuthRoutes
    {
        private const int GoogleTokenSeconds = 3599;
        private const string UsedLink = "The link is invalid, has expired or has already been used.";

        public static bool TryHandle(StandInServer server, HttpListenerContext ctx, string path)
        {
            var store = server.Store;
            var q = ctx.Request.QueryString;
            Func<JObject, JObject> firebase = path switch
            {
                "/v1/accounts:signUp" => body => SignUp(store, body),
                "/v1/accounts:signInWithPassword" => body => SignInWithPassword(store, body),
                "/v1/accounts:lookup" => body => Lookup(store, body),
                "/v1/accounts:sendOobCode" => body => SendOobCode(server, body),
                "/v1/accounts:signInWithIdp" => body => SignInWithIdp(store, body),
                "/v1/token" => body => RefreshToken(store, body),
                _ => null
            };
            if (firebase != null)
            {
                if (string.IsNullOrEmpty(q["key"]))
                {
                    throw new HttpError(403, Http.Error(403, "Method doesn't allow unregistered callers (callers without established identity). Please use API Key or other form of API consumer identity to call this API.", "PERMISSION_DENIED"));
                }
                // With no ApiKey in the store any non-empty key is accepted, unlike the real
                // service, which rejects a key that is not valid for the project.
                if (store.ApiKey != null && q["key"] != store.ApiKey) throw Fail("API key not valid. Please pass a valid API key.");
                Http.Json(ctx, 200, firebase(Http.ReadBody(ctx)));
                return true;
            }
            switch (path)
            {
                case "/verify": Http.Send(ctx, 200, Verify(store, q)); return true;
                case "/resetPassword": Http.Send(ctx, 200, ResetPassword(store, q)); return true;
                case "/o/oauth2/v2/auth": GoogleAuthorize(store, ctx); return true;
                case "/token": Http.Json(ctx, 200, GoogleToken(store, Http.ReadBody(ctx))); return true;
                case "/oauth2/v2/userinfo": Http.Json(ctx, 200, GoogleUserInfo(store, ctx)); return true;
                default: return false;
            }
        }

        // ── Firebase Auth ──

        private static HttpError Fail(string message) => new HttpError(400, Http.Error(400, message, "INVALID_ARGUMENT"));

        private static string CheckEmail(string email) =>
            string.IsNullOrEmpty(email) ? "MISSING_EMAIL" : Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? null : "INVALID_EMAIL";

        private static JObject Session(Store store, Account account, string kind)
        {
            return new JObject
            {
                ["kind"] = kind,
                ["localId"] = account.Uid,
                ["email"] = account.Email,
                ["displayName"] = account.DisplayName ?? "",
                ["idToken"] = store.IssueIdToken(account, store.TokenLifetimeSeconds),
                ["refreshToken"] = store.IssueRefreshToken(account),
                ["expiresIn"] = store.TokenLifetimeSeconds.ToString()
            };
        }

        private static JObject SignUp(Store store, JObject body)
        {
            string email = (string)body["email"], password = (string)body["password"];
            var problem = CheckEmail(email) ?? (string.IsNullOrEmpty(password) ? "MISSING_PASSWORD"
                : password.Length < 6 ? "WEAK_PASSWORD : Password should be at least 6 characters" : null);
            if (problem != null) throw Fail(problem);
            var account = store.AddAccount(email, password, false) ?? throw Fail("EMAIL_EXISTS");
            return Session(store, account, "identitytoolkit#SignupNewUserResponse");
        }

        private static JObject SignInWithPassword(Store store, JObject body)
        {
            string email = (string)body["email"], password = (string)body["password"];
            var problem = CheckEmail(email) ?? (string.IsNullOrEmpty(password) ? "MISSING_PASSWORD" : null);
            if (problem != null) throw Fail(problem);
            var account = store.FindAccount(email) ?? throw Fail("EMAIL_NOT_FOUND");
            if (account.Password != password) throw Fail("INVALID_PASSWORD");
            var answer = Session(store, account, "identitytoolkit#VerifyPasswordResponse");
            answer["registered"] = true;
            return answer;
        }

        private static JObject Lookup(Store store, JObject body)
        {
            var account = store.AccountForIdToken((string)body["idToken"]) ?? throw Fail("INVALID_ID_TOKEN");
            var user = new JObject
            {
                ["localId"] = account.Uid,
                ["email"] = account.Email,
                ["emailVerified"] = account.Verified,
                ["displayName"] = account.DisplayName ?? ""
            };
            return new JObject { ["kind"] = "identitytoolkit#GetAccountInfoResponse", ["users"] = new JArray(user) };
        }

        private static JObject SendOobCode(StandInServer server, JObject body)
        {
            var type = (string)body["requestType"];
            Account account;
            if (type == "VERIFY_EMAIL")
            {
                account = server.Store.AccountForIdToken((string)body["idToken"]) ?? throw Fail("INVALID_ID_TOKEN");
            }
            else if (type == "PASSWORD_RESET")
            {
                var problem = CheckEmail((string)body["email"]);
                if (problem != null) throw Fail(problem);
                account = server.Store.FindAccount((string)body["email"]) ?? throw Fail("EMAIL_NOT_FOUND");
            }
            else
            {
                throw Fail("INVALID_REQ_TYPE : Unsupported request parameters.");
            }
            server.Store.SendMail(server.BaseUrl, type, account);
            return new JObject { ["kind"] = "identitytoolkit#GetOobConfirmationCodeResponse", ["email"] = account.Email };
        }

        private static string Verify(Store store, NameValueCollection q)
        {
            var account = store.TakeOobCode(q["oob"], "VERIFY_EMAIL") ?? throw new HttpError(400, UsedLink);
            account.Verified = true;
            return $"The e-mail address {account.Email} has been verified. You can now sign in.";
        }

        // The reset link takes the new password as &newPassword=, in place of the page a user would type it into.
        private static string ResetPassword(Store store, NameValueCollection q)
        {
            var password = q["newPassword"];
            if (string.IsNullOrEmpty(password) || password.Length < 6)
            {
                throw new HttpError(400, "Add &newPassword=<at least 6 characters> to this link to set a new password.");
            }
            var account = store.TakeOobCode(q["oob"], "PASSWORD_RESET") ?? throw new HttpError(400, UsedLink);
            account.Password = password;
            return $"The password of {account.Email} has been changed.";
        }

        private static JObject RefreshToken(Store store, JObject body)
        {
            var refreshToken = (string)body["refresh_token"] ?? (string)body["refreshToken"];
            if (((string)body["grant_type"] ?? (string)body["grantType"]) != "refresh_token") throw Fail("INVALID_GRANT_TYPE");
            if (string.IsNullOrEmpty(refreshToken)) throw Fail("MISSING_REFRESH_TOKEN");
            var account = store.AccountForRefreshToken(refreshToken) ?? throw Fail("INVALID_REFRESH_TOKEN");
            var idToken = store.IssueIdToken(account, store.TokenLifetimeSeconds);
            return new JObject
            {
                ["access_token"] = idToken,
                ["expires_in"] = store.TokenLifetimeSeconds.ToString(),
                ["token_type"] = "Bearer",
                ["refresh_token"] = refreshToken,
                ["id_token"] = idToken,
                ["user_id"] = account.Uid
            };
        }

        private static JObject SignInWithIdp(Store store, JObject body)
        {
            var post = Http.ParseForm((string)body["postBody"]);
            if ((string)post["providerId"] != "google.com") throw Fail("INVALID_PROVIDER_ID : Provider Id is not supported.");
            var user = store.GoogleUserForToken((string)post["id_token"]) ?? store.GoogleUserForToken((string)post["access_token"])
                ?? throw Fail("INVALID_IDP_RESPONSE : Unsuccessful check authorization response from Google");
            var (account, isNew) = store.SignInWithGoogle(user);
            var answer = Session(store, account, "identitytoolkit#VerifyAssertionResponse");
            answer["providerId"] = "google.com";
            answer["emailVerified"] = true;
            if (isNew) answer["isNewUser"] = true;
            return answer;
        }

        // ── Google OAuth ──

        private static void GoogleAuthorize(Store store, HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string clientId = q["client_id"], redirect = q["redirect_uri"];
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(redirect) || q["response_type"] != "code")
            {
                throw new HttpError(400, "Error 400: invalid_request");
            }
            // Any client_id passes when the store sets no GoogleClientId, unlike Google, which
            // answers a client id it does not know with "Error 401: invalid_client".
            if (store.GoogleClientId != null && clientId != store.GoogleClientId) throw new HttpError(401, "Error 401: invalid_client");
            var grant = new GoogleGrant(store.GoogleUserFor(q["login_hint"]), clientId, redirect, q["code_challenge"], q["code_challenge_method"] ?? "plain", q["scope"] ?? "");
            var code = store.AddGoogleCode(grant);
            ctx.Response.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                + (q["state"] != null ? "&state=" + Uri.EscapeDataString(q["state"]) : "") + "&scope=" + Uri.EscapeDataString(grant.Scope));
            ctx.Response.Close();
        }

        private static HttpError GoogleFail(int status, string error, string description) =>
            new HttpError(status, new JObject { ["error"] = error, ["error_description"] = description });

        private static JObject GoogleToken(Store store, JObject body)
        {
            if ((string)body["grant_type"] != "authorization_code") throw GoogleFail(400, "unsupported_grant_type", "Invalid grant_type: " + body["grant_type"]);
            var grant = store.TakeGoogleCode((string)body["code"]) ?? throw GoogleFail(400, "invalid_grant", "Malformed auth code.");
            // With no GoogleClientSecret in the store the client_secret goes unchecked, unlike
            // Google, which rejects a wrong secret with invalid_client.
            if (grant.ClientId != (string)body["client_id"] || (store.GoogleClientSecret != null && (string)body["client_secret"] != store.GoogleClientSecret))
            {
                throw GoogleFail(401, "invalid_client", "Unauthorized");
            }
            if (grant.RedirectUri != (string)body["redirect_uri"]) throw GoogleFail(400, "redirect_uri_mismatch", "Bad Request");
            var verifier = (string)body["code_verifier"];
            if (grant.Challenge != null && string.IsNullOrEmpty(verifier)) throw GoogleFail(400, "invalid_grant", "Missing code verifier.");
            var expected = grant.ChallengeMethod == "S256" && verifier != null ? Store.B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : verifier;
            if (grant.Challenge != null && grant.Challenge != expected) throw GoogleFail(400, "invalid_grant", "Invalid code verifier.");

            long now = Store.NowMs() / 1000;
            var idToken = Store.UnsignedJwt(new JObject
            {
                ["iss"] = "https://accounts.google.com",
                ["azp"] = grant.ClientId,
                ["aud"] = grant.ClientId,
                ["sub"] = grant.User.Sub,
                ["email"] = grant.User.Email,
                ["email_verified"] = true,
                ["name"] = grant.User.Name,
                ["picture"] = grant.User.Picture,
                ["iat"] = now,
                ["exp"] = now + GoogleTokenSeconds
            });
            return new JObject
            {
                ["access_token"] = store.IssueGoogleToken("ya29." + Store.RandomId(60), grant.User, GoogleTokenSeconds),
                ["expires_in"] = GoogleTokenSeconds,
                ["scope"] = grant.Scope,
                ["token_type"] = "Bearer",
                ["id_token"] = store.IssueGoogleToken(idToken, grant.User, GoogleTokenSeconds)
            };
        }

        private static JObject GoogleUserInfo(Store store, HttpListenerContext ctx)
        {
            var user = store.GoogleUserForToken(Http.Bearer(ctx)) ?? throw new HttpError(401, Http.Error(401,
                "Request is missing required authentication credential. Expected OAuth 2 access token, login cookie or other valid authentication credential.", "UNAUTHENTICATED"));
            var names = user.Name.Split(' ', 2);
            return new JObject
            {
                ["id"] = user.Sub,
                ["email"] = user.Email,
                ["verified_email"] = true,
                ["name"] = user.Name,
                ["given_name"] = names[0],
                ["family_name"] = names.Length > 1 ? names[1] : "",
                ["picture"] = user.Picture
            };
        }
    }
}
