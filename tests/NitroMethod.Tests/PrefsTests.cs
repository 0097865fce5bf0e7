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
            UiPrefs.Lang = "ar";
            UiPrefs.Theme = "system";
            L.Arabic = true;
            UiPrefs.Load();
            Assert.Equal("en", UiPrefs.Lang);
            Assert.Equal("light", UiPrefs.Theme);
            Assert.False(L.Arabic);
        }
    }
}
