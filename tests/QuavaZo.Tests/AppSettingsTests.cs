/*
 * Round-trips AppSettings through a temporary config directory. It checks that every saved field
 * comes back and that the password is not stored as readable text. It also checks that a plain
 * SavedPassword in the file still loads, and that an unparsable file gives the defaults.
 */
namespace QuavaZo.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SaveThenLoadKeepsSettingsAndHidesThePassword()
    {
        // ApplicationData is $XDG_CONFIG_HOME on Linux.
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Set before Save and every Load, so all of them resolve the same file under the temporary
        // directory. It is cleared at the end of the test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        var file = Path.Combine(dir, "QuavaZo", "settings.json");

        new AppSettings { Sim = SimKind.XPlane, PttKey = 0x14, PttKeyName = "CapsLock", DemoMode = false,
            SaveCredentials = true, SavedCallsign = "AFL123", SavedPassword = "пароль-42" }.Save();
        Assert.DoesNotContain("пароль-42", File.ReadAllText(file));
        var loaded = AppSettings.Load();
        Assert.Equal((SimKind.XPlane, 0x14, "CapsLock", false, "AFL123", "пароль-42"),
            (loaded.Sim, loaded.PttKey, loaded.PttKeyName, loaded.DemoMode, loaded.SavedCallsign, loaded.SavedPassword));

        File.WriteAllText(file, "{\"SavedPassword\": \"открытый\"}");   // the old, plain form
        Assert.Equal("открытый", AppSettings.Load().SavedPassword);

        File.WriteAllText(file, "{ not json");
        var defaults = AppSettings.Load();
        // Broken JSON must not throw. Load returns the defaults checked here: MSFS, key 0x2D, demo
        // mode on and an empty password.
        Assert.Equal((SimKind.MSFS, 0x2D, true, ""), (defaults.Sim, defaults.PttKey, defaults.DemoMode, defaults.SavedPassword));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(dir, true);
    }
}
