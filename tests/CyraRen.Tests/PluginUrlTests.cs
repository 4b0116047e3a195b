/*
 * Checks that Resolve ends with /flare/ and the culture's client, German giving de and Japanese
 * falling back to en.
 */
using System.Globalization;
using Xunit;
using Zaldalia.Flare;

namespace Zaldalia.Flare.Tests
{
    public class PluginUrlTests
    {
        [Fact]
        public void Resolve_picks_the_client_of_the_ui_culture_and_falls_back_to_english()
        {
            Assert.EndsWith("/flare/de", PluginUrl.Resolve(new CultureInfo("de-DE")));
            Assert.EndsWith("/flare/en", PluginUrl.Resolve(new CultureInfo("ja-JP")));
        }
    }
}
