/*
 * Exercises Settings and FirebaseDB against the in-memory stats database that StandIn starts for
 * the test module, where a missing node reads as null and posts add a child under a new key. The
 * offline cases stop that listener and expect the HTTP failure to reach the caller.
 */
using Newtonsoft.Json.Linq;

namespace Frija.Tests;

public class StatsTests
{
    [Fact]
    public async Task FirstStartCountsOneInstallAndSettingsKeepNewKeys()
    {
        // One test, as the settings file and the install count are one per machine.
        await StandIn.Patch("usage/installs", """{"total_installs":41}""");
        string settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Frija\\Frija.xml";

        Assert.Equal("True", await Settings.ReadSetting("AutoInfo"));
        Assert.True(File.Exists(settingsFile));
        // Reading the first setting counts the install, raising 41 to 42; ReadUntil polls because
        // that update is not awaited.
        Assert.Equal("""{"total_installs":42}""", await StandIn.ReadUntil("usage/installs", value => !value.Contains("41")));

        await Settings.SetSetting("version-1400", "installed");
        Assert.Equal("installed", await Settings.ReadSetting("version-1400"));

        // Offline, a settings write that must count the install first fails to its caller.
        File.Delete(settingsFile);
        // Offline restarts the listener in its finally block, so later calls reach the database
        // again.
        await Assert.ThrowsAsync<HttpRequestException>(() => StandIn.Offline(() => Settings.SetSetting("Model", "SM-G998U")));
    }

    [Fact]
    public async Task MissingNodeReadsNullPutIsReadBackAndFailsToItsCallerOffline()
    {
        Assert.Equal("null", await FirebaseDB.get("usage/version-1"));

        await FirebaseDB.put("usage/version-1", "firmware_downloads", 7);
        Assert.Equal("""{"firmware_downloads":7}""", await FirebaseDB.get("usage/version-1"));

        await Assert.ThrowsAsync<HttpRequestException>(() => StandIn.Offline(() => FirebaseDB.put("usage/version-1", "firmware_downloads", 8)));
    }

    [Fact]
    public async Task SupportRequestIsStoredAsANewChild()
    {
        await FirebaseDB.post("support", JObject.FromObject(new { email = "user@example.com", message = "Download stops", version = 1400, log = "Checking CRC32..." }));

        // Assert.Single requires that the support node holds exactly one child, whatever its
        // generated key.
        JToken request = Assert.Single(JObject.Parse(await FirebaseDB.get("support")).Properties()).Value;
        Assert.Equal("user@example.com", (string?)request["email"]);
        Assert.Equal("Download stops", (string?)request["message"]);
        // The version comes back as a JSON number, as it was sent.
        Assert.Equal(1400, (int?)request["version"]);
        Assert.Equal("Checking CRC32...", (string?)request["log"]);
    }
}
