/*
 * Runs FirebaseAuthService and GenelDb against the FakeOnlineServices listener. Checks sign-in,
 * refresh and the reading of the app and blacklist documents.
 */
using System.Threading.Tasks;
using TuneUP.Services;
using Xunit;

namespace TuneUP.Tests
{
    public class OnlineServicesTests
    {
        public OnlineServicesTests()
        {
            // Starting here sets the service URL variables before any service in these tests reads
            // them.
            FakeOnlineServices.EnsureStarted();
        }

        [Fact]
        public async Task SignInReturnsTheTokensAndTheLookedUpProfile()
        {
            var result = await new FirebaseAuthService("test-key").SignInAsync(FakeOnlineServices.Email, FakeOnlineServices.Password);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal("refresh-1", result.RefreshToken);
            Assert.Equal("Ada Lovelace", result.DisplayName);
            Assert.Equal(FakeOnlineServices.Email, result.Email);
        }

        [Fact]
        public async Task WrongPasswordFailsWithTheServersErrorCode()
        {
            var result = await new FirebaseAuthService("test-key").SignInAsync(FakeOnlineServices.Email, "wrong");

            Assert.False(result.IsSuccess);
            // The listener's 400 reply carries INVALID_PASSWORD, and that message becomes
            // ErrorMessage.
            Assert.Equal("INVALID_PASSWORD", result.ErrorMessage);
        }

        [Fact]
        public async Task RefreshReadsTheSnakeCaseTokenReply()
        {
            var result = await new FirebaseAuthService("test-key").RefreshIdTokenAsync("refresh-1");

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal("refresh-2", result.RefreshToken);
            Assert.False(string.IsNullOrEmpty(result.IdToken));
            // The token reply has no display name; only the account lookup reply serves one.
            Assert.Equal("Ada Lovelace", result.DisplayName);
        }

        [Fact]
        public async Task GenelDbTakesVersionNoticesAndBlacklistFromTheServedDocuments()
        {
            var db = new GenelDb();
            await db.InitializationTask;

            Assert.Equal("9.9", db.lastVersion);
            Assert.True(db.UpdateAvailable);
            // The empty string and the integer value among the served notices are dropped.
            Assert.Equal(new[] { "Maintenance tonight" }, db.notifications);
            // Names are sorted before comparing, so the stored order does not matter.
            Assert.Equal(new[] { "Other.App", "Served.App" }, System.Linq.Enumerable.OrderBy(db.blackList, name => name));
        }
    }
}
