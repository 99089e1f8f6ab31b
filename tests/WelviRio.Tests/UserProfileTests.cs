/*
 * Checks three static entry points: that features stay refused while no user profile is loaded,
 * that the agency-file token is parsed from its marker line, and that premium templates are
 * refused without a licence.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WelviRio.Common;
using WelviRio.Model;
using WelviRio.Services;
using Xunit;

namespace WelviRio.Tests
{
    public class UserProfileTests
    {
        [Fact]
        public async Task NoFeatureIsAllowedWithoutAProfileNorWhenTheLookupFails()
        {
            // The registered screen includes a token line, yet Load is still expected to throw, so
            // a failed load must leave Instance null and both features refused.
            TestHost.Factory.RegisterScreen("C*", "AGENCY FILE ABC1", "DO*NOT*DELETE*ITIN*TOKEN:ABCDEF");
            Assert.Null(UserProfile.Instance);
            Assert.False(UserProfile.FeatureAllowed("direct-send"));

            await Assert.ThrowsAnyAsync<Exception>(() => UserProfile.Load("ABC1"));

            Assert.Null(UserProfile.Instance);
            Assert.False(UserProfile.FeatureAllowed("direct-send"));
            Assert.False(UserProfile.FeatureAllowed("premium-templates"));
        }

        [Fact]
        public void AgencyFileTokenIsTheTextAfterTheColonOfItsMarkerLine()
        {
            // A token line with one colon gives the text after it, no marker line gives an empty
            // string, and a second colon throws.
            Assert.Equal("ABCDEF", Helper.ParseAgencyFile(Array.AsReadOnly(new[] { "AGENCY FILE ABC1", "DO*NOT*DELETE*ITIN*TOKEN:ABCDEF", "PHONE:123" })));
            Assert.Equal("", Helper.ParseAgencyFile(Array.AsReadOnly(new[] { "AGENCY FILE ABC1", "PHONE:123" })));
            var ex = Assert.Throws<Exception>(() => Helper.ParseAgencyFile(Array.AsReadOnly(new[] { "DO*NOT*DELETE*ITIN*TOKEN:ABC:DEF" })));
            Assert.Equal("ITINERARY TOKEN PARSE ERRROR - BAD FORMAT", ex.Message);
        }

        [Fact]
        public async Task PremiumTemplateIsRefusedWithoutTheLicence()
        {
            TestHost.LoadConfiguration();

            // This test only loads configuration and sets up no licence, so fetching a
            // PremiumOnline template must throw UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PluginTemplatesHelper.GetTemplateContentAsync("Premium.html", TemplateSourceType.PremiumOnline));
        }
    }
}
