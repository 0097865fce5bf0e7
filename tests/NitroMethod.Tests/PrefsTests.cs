/*
 * Checks that UiPrefs and PendingActivation survive a save and reload. xUnit makes a new instance
 * per test, so the constructor runs before each test and points both config-folder variables at
 * one temp folder.
 */
using System;
using System.IO;
using Xunit;

namespace NitroMethod.Tests
{
    /// <summary>What the program remembers between runs, kept in a folder of the test's own.</summary>
    public class PrefsTests
    {
        public PrefsTests()
        {
            string home = Path.Combine(Path.GetTempPath(), "nitro-tests");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("APPDATA", home);
        }

        [Fact]
        public void LanguageAndThemeAreRemembered()
        {
            UiPrefs.Lang = "en";
            UiPrefs.Theme = "light";
            UiPrefs.Save();
            // The values are changed after saving, and L.Arabic is set, so the asserts show that
            // Load overwrote them from the file and turned Arabic off for "en".
            UiPrefs.Lang = "ar";
            UiPrefs.Theme = "system";
            L.Arabic = true;
            UiPrefs.Load();
            Assert.Equal("en", UiPrefs.Lang);
            Assert.Equal("light", UiPrefs.Theme);
            Assert.False(L.Arabic);
        }

        [Fact]
        public void PendingRequestIsKeptAndClearRequestForgetsOnlyIt()
        {
            // The newline in Name is expected to come back as a single space.
            new PendingActivation { Email = "sam@example.com", Name = "Sam\nLee", RequestId = "r1", Secret = "s1" }.Save();
            PendingActivation loaded = PendingActivation.Load();
            Assert.True(loaded.HasRequest);
            Assert.Equal("r1", loaded.RequestId);
            Assert.Equal("s1", loaded.Secret);
            Assert.Equal("Sam Lee", loaded.Name);

            // ClearRequest drops only the request id and secret, while email and name are expected
            // to persist through a reload.
            loaded.ClearRequest();
            PendingActivation after = PendingActivation.Load();
            Assert.False(after.HasRequest);
            Assert.Equal("sam@example.com", after.Email);
            Assert.Equal("Sam Lee", after.Name);
        }
    }
}
