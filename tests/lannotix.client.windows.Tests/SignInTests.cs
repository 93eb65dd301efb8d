using System.Text;
using lannotix.client.windows.services;
using lannotix.client.windows.Services;
using Xunit;

namespace lannotix.client.windows.Tests
{
    [Collection("StandIn")]
    public class SignInTests
    {
        private const string Password = "secret-123";
        /// <summary>
        /// Plays the browser that opens the verification link.
        /// </summary>
        private static readonly HttpClient Browser = new HttpClient();
        private readonly StandInFixture _standIn;

        private static FirebaseAuthService Auth => FirebaseAuthService.Instance;

        public SignInTests(StandInFixture standIn)
        {
            _standIn = standIn;
            // Runs before every test, so no stored session or cached token carries over from the
            // last test.
            SecureStorage.ClearAll();
            TokenProvider.ClearCache();
        }

        /// <summary>
        /// A new address per call, so registrations in different tests never collide.
        /// </summary>
        private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

        /// <summary>
        /// A JWT with no signature and exp 1, one second after the Unix epoch, so any expiry check
        /// treats it as long expired.
        /// </summary>
        private static string ExpiredToken() =>
            B64("{\"alg\":\"none\"}") + "." + B64("{\"sub\":\"x\",\"exp\":1}") + ".";

        /// <summary>
        /// Base64url without padding, the encoding JWT segments use.
        /// </summary>
        private static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // The storage calls LoginView makes after a successful sign-in.
        private static void StoreSession(FirebaseAuthResponse auth, string email, bool rememberMe)
        {
            SecureStorage.StoreRememberMe(rememberMe);
            SecureStorage.StoreToken(auth.IdToken);
            SecureStorage.StoreRefreshToken(auth.RefreshToken);
            SecureStorage.StoreUserEmail(email);
            SecureStorage.StoreUserId(auth.LocalId);
            // Loads the tokens just stored into the service, which is why CurrentIdToken matches
            // them afterwards and one SignedIn state is raised.
            Auth.RefreshTokensFromStorage();
        }

        private List<FirebaseAuthService.AuthState> RecordStates()
        {
            var states = new List<FirebaseAuthService.AuthState>();
            Auth.AuthenticationStateChanged += (_, e) => states.Add(e.State);
            return states;
        }

        [Fact]
        public async Task RegisterThenVerifyThenSignInStoresTheSessionAndLogsTheLogin()
        {
            var email = NewEmail();
            var registered = await Auth.RegisterAsync(email, Password);
            await Auth.SendEmailVerificationAsync(registered.IdToken);
            // The last verification mail for this address. Opening its link is what marks the
            // email as verified.
            var link = _standIn.Server.Store.Mails.Last(m => m.Email == email && m.RequestType == "VERIFY_EMAIL").Link;
            (await Browser.GetAsync(link)).EnsureSuccessStatusCode();

            var login = await Auth.LoginAsync(email, Password);
            var info = await Auth.GetUserInfoAsync(login.IdToken);
            Assert.True(info.EmailVerified);
            Assert.Equal(email, info.Email);
            Assert.Equal(registered.LocalId, login.LocalId);

            var states = RecordStates();
            StoreSession(login, email, rememberMe: false);
            Assert.Equal(login.IdToken, Auth.CurrentIdToken);
            Assert.Equal(FirebaseAuthService.AuthState.SignedIn, states.Single());

            await Auth.LogLoginEventAsync(email, login.IdToken);
            var document = await FirestoreUserService.GetUserDocumentAsync(login.LocalId);
            Assert.Equal(email, document.Email);
            Assert.True(DateTime.Now - document.LastLoginAt < TimeSpan.FromMinutes(1));
            Assert.NotNull(_standIn.Server.Store.GetDocument($"users/{login.LocalId}")["last_login_at"]["timestampValue"]);
        }

        [Fact]
        public async Task SignInBeforeVerifyingReportsAnUnverifiedEmail()
        {
            var email = NewEmail();
            await Auth.RegisterAsync(email, Password);
            var login = await Auth.LoginAsync(email, Password);
            Assert.False((await Auth.GetUserInfoAsync(login.IdToken)).EmailVerified);
        }

        [Fact]
        public async Task AWrongPasswordThrowsFirebasesMessage()
        {
            var email = NewEmail();
            await Auth.RegisterAsync(email, Password);
            // Any exception type is accepted. The message must be the error code Firebase
            // returned.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => Auth.LoginAsync(email, "wrong-password"));
            Assert.Equal("INVALID_PASSWORD", error.Message);
        }

        [Fact]
        public async Task APasswordResetMailGoesToAKnownEmailAndAnUnknownOneIsRefused()
        {
            var email = NewEmail();
            await Auth.RegisterAsync(email, Password);
            await Auth.SendPasswordResetEmailAsync(email);
            Assert.Contains(_standIn.Server.Store.Mails, m => m.Email == email && m.RequestType == "PASSWORD_RESET");

            // A freshly generated address has no account, so the reset is refused.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => Auth.SendPasswordResetEmailAsync(NewEmail()));
            Assert.Equal("EMAIL_NOT_FOUND", error.Message);
        }

        [Fact]
        public async Task GoogleSignInGoesThroughTheBrowserAndSignsIntoFirebase()
        {
            Environment.SetEnvironmentVariable("LANNOTIX_GOOGLE_CLIENT_ID", "test-client.apps.example");
            Environment.SetEnvironmentVariable("LANNOTIX_GOOGLE_CLIENT_SECRET", "test-secret");
            _standIn.Server.Store.GoogleClientId = "test-client.apps.example";
            _standIn.Server.Store.GoogleClientSecret = "test-secret";

            using var oauth = new CustomGoogleOAuthService(AppConfig.GetGoogleClientId(), AppConfig.GetGoogleClientSecret(), new[] { "email", "profile" });
            var google = await oauth.AuthenticateAsync();
            // The service's own error text becomes the failure message.
            Assert.True(google.Success, google.Error);
            Assert.Equal(_standIn.Server.Store.GoogleEmail, google.Email);

            var firebase = await Auth.LoginWithGoogleAsync(google.IdToken, google.AccessToken);
            Assert.Equal(google.Email, firebase.Email);
            Assert.True((await Auth.GetUserInfoAsync(firebase.IdToken)).EmailVerified);
        }

        [Fact]
        public async Task AnExpiredStoredTokenIsRefreshedThroughTheTokenProvider()
        {
            var email = NewEmail();
            var registered = await Auth.RegisterAsync(email, Password);
            StoreSession(registered, email, rememberMe: false);
            // The real session is stored first, then its id token is replaced with an expired one.
            // The refresh then has to go through the stored, still valid refresh token.
            SecureStorage.StoreToken(ExpiredToken());
            TokenProvider.ClearCache();

            Assert.True(await Auth.TryRefreshTokenAsync());
            Assert.Equal(registered.LocalId, (await Auth.GetUserInfoAsync(Auth.CurrentIdToken)).LocalId);
            // The refreshed token is both current in the service and written back to storage.
            Assert.Equal(Auth.CurrentIdToken, SecureStorage.RetrieveToken());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task AFailedRefreshEndsTheSessionAndClearsStorageOnlyWithoutRememberMe(bool rememberMe)
        {
            SecureStorage.StoreRememberMe(rememberMe);
            SecureStorage.StoreToken(ExpiredToken());
            SecureStorage.StoreRefreshToken("revoked-refresh-token");
            var states = RecordStates();

            Assert.False(await Auth.TryRefreshTokenAsync());
            Assert.Null(Auth.CurrentIdToken);
            Assert.Equal(FirebaseAuthService.AuthState.SessionExpired, states.Single());
            // With remember-me the refresh token stays in storage; without it, storage is cleared.
            Assert.Equal(rememberMe ? "revoked-refresh-token" : null, SecureStorage.RetrieveRefreshToken());
        }
    }
}
