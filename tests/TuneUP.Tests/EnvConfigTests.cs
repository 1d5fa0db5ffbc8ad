using TuneUP.Services;
using Xunit;

namespace TuneUP.Tests
{
    public class EnvConfigTests
    {
        [Fact]
        public void JsonKeyAndEnvKeyLandOnOneNormalisedKeyAndTheFileReadFirstKeepsIt()
        {
            // appsettings.json's SampleServiceUrl and .env's sample_service_url are one key.
            Assert.Equal("from-json", EnvConfig.Get("SAMPLE_SERVICE_URL"));
        }

        [Fact]
        public void EnvLinesLoseTheirQuotesAndTrailingSemicolon()
        {
            Assert.Equal("quoted value", EnvConfig.Get("QUOTED_SETTING"));
            Assert.Equal("plain", EnvConfig.Get("TRAILING_SETTING"));
        }

        [Fact]
        public void NonStringJsonValuesAreIgnored()
        {
            Assert.Null(EnvConfig.Get("NUMBER_SETTING"));
        }
    }
}
