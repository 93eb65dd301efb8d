using ServiceStandIn;
using Xunit;

namespace lannotix.client.windows.Tests
{
    /// <summary>
    /// One ServiceStandIn on a free 127.0.0.1 port for every test of the collection; the app is pointed at it
    /// through its settings, and keeps its per-user files in a temporary folder.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public const string ProjectId = "test-project";
        public const string ApiKey = "test-key";

        public StandInServer Server { get; } = new StandInServer();

        public StandInFixture()
        {
            Server.Store.ApiKey = ApiKey;
            Server.Start(0);
            var dataHome = Path.Combine(Path.GetTempPath(), "lannotix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            Environment.SetEnvironmentVariable("LANNOTIX_SERVICE_HOST", Server.BaseUrl);
            Environment.SetEnvironmentVariable("FIRESTORE_EMULATOR_HOST", "127.0.0.1:" + Server.Port);
            Environment.SetEnvironmentVariable("LANNOTIX_FIREBASE_API_KEY", ApiKey);
            Environment.SetEnvironmentVariable("LANNOTIX_FIREBASE_PROJECT_ID", ProjectId);
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Services.GlobalConfigService.Initialize();
        }

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
