/*
 * Checks IdentitySettings' three exclusive identity choices: the constructor selects the one
 * matching the identity string given, DNS when neither is, and switching one choice on turns off
 * the one chosen before.
 */
using Xunit;

namespace Telrovik.Rundungen.Tests
{
    public class IdentitySettingsTests
    {
        /// <summary>
        /// Each row gives spn and upn, then the expected DNS, SPN and UPN flags; exactly one flag
        /// is true per row.
        /// </summary>
        [Theory]
        [InlineData(null, null, true, false, false)]
        [InlineData("HTTP/telrovik", null, false, true, false)]
        [InlineData(null, "admin@firma.de", false, false, true)]
        public void ChoosesTheRadioOfTheGivenIdentity(string spn, string upn, bool dns, bool hasSpn, bool hasUpn)
        {
            var settings = new IdentitySettings(spn, upn);

            Assert.Equal(dns, settings.HasDnsIdentity);
            Assert.Equal(hasSpn, settings.HasSpnIdentity);
            Assert.Equal(hasUpn, settings.HasUpnIdentity);
        }

        [Fact]
        public void ChoosingOneIdentityClearsTheOthers()
        {
            var settings = new IdentitySettings("HTTP/telrovik", null);

            settings.HasUpnIdentity = true;
            Assert.False(settings.HasSpnIdentity);
            Assert.False(settings.HasDnsIdentity);

            settings.HasDnsIdentity = true;
            Assert.False(settings.HasUpnIdentity);

            settings.HasSpnIdentity = true;
            Assert.False(settings.HasDnsIdentity);
        }
    }
}
