/*
 * Checks how EnvConfig merges appsettings.json, the .env file written by TestEnvironment and
 * process environment variables into one lookup by upper snake-case key. It also checks which
 * source wins and how .env values are trimmed.
 */
using System;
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
            // QuotedSetting in .env is looked up as QUOTED_SETTING, with its spaces around '=' and
            // its double quotes gone.
            Assert.Equal("quoted value", EnvConfig.Get("QUOTED_SETTING"));
            Assert.Equal("plain", EnvConfig.Get("TRAILING_SETTING"));
        }

        [Fact]
        public void DotEnvAndEnvironmentValuesWinOverTheBuiltInDefaults()
        {
            Assert.Equal("key-from-dotenv", EnvConfig.Get("FIREBASE_API_KEY"));

            Assert.Equal("YOUR_GOOGLE_OAUTH_CLIENT_ID.apps.googleusercontent.com", EnvConfig.Get("GOOGLE_OAUTH_CLIENT_ID"));
            // The same Get returns the new value after the variable is set, so environment values
            // are not fixed when the key is first read.
            Environment.SetEnvironmentVariable("GOOGLE_OAUTH_CLIENT_ID", "client-from-environment");
            Assert.Equal("client-from-environment", EnvConfig.Get("GOOGLE_OAUTH_CLIENT_ID"));
        }

        [Fact]
        public void NonStringJsonValuesAreIgnored()
        {
            // NUMBER_SETTING is expected to exist only as a non-string JSON value, and Get returns
            // null for it.
            Assert.Null(EnvConfig.Get("NUMBER_SETTING"));
        }
    }
}
