/*
 * These xUnit tests drive SessionCache through a file in a fresh temporary folder, which Dispose
 * deletes afterwards. Sessions are JSON with a userId and a token shaped user.expiry.part.part,
 * where expiry is in Unix seconds. The tests check that saving encrypts and replaces the file,
 * invalid input deletes it, and reads remove files they cannot use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace RalsaZo.Tests
{
    public sealed class SessionCacheTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own GUID folder and shares no
        /// files with the others.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string path;
        private readonly SessionCache cache;

        public SessionCacheTests()
        {
            // The cache subfolder does not exist yet, so the first save has to create it.
            path = Path.Combine(folder, "cache", "session.bin");
            cache = new SessionCache(path);
        }

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string Json(string userId, string token)
        {
            return "{\"userId\":\"" + userId + "\",\"token\":\"" + token + "\"}";
        }

        private static string Token(string user)
        {
            // The expiry is one hour after the current second, and the validity cases show that
            // this is accepted.
            return user + "." + (Now() + 3600) + ".abc.def";
        }

        [Fact]
        public void SaveEncryptsIntoNewFolderAndReplaces()
        {
            Assert.True(cache.Save(Json("alice", Token("alice"))));
            // The user id must not appear in the raw bytes, so the file cannot hold readable JSON.
            Assert.DoesNotContain("alice", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            string token = Token("bob_2");
            Assert.True(cache.Save(Json("bob_2", token)));
            Assert.Equal(token, cache.Read().token);
        }

        [Fact]
        public void ReadWithoutFileIsNull()
        {
            Assert.Null(cache.Read());
        }

        [Fact]
        public void ClearDeletesFile()
        {
            cache.Save(Json("alice", Token("alice")));
            Assert.True(cache.Clear());
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void RestoreScriptCarriesSession()
        {
            Assert.Null(cache.RestoreScript());
            string token = Token("alice");
            cache.Save(Json("alice", token));
            // The restore script is expected to embed the saved JSON verbatim as a constant.
            Assert.Contains("const s=" + Json("alice", token) + ";", cache.RestoreScript());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{}")]
        [InlineData("{\"userId\":\"\",\"token\":\"\"}")]
        public void InvalidSaveClearsFile(string value)
        {
            cache.Save(Json("alice", Token("alice")));
            // Save reports true even when it discards the value, and the earlier session must be
            // gone afterwards.
            Assert.True(cache.Save(value));
            Assert.False(File.Exists(path));
        }

        [Theory]
        [InlineData("abc", "abc.{0}.x.y", 60, true)]
        [InlineData("ab", "ab.{0}.x.y", 60, false)]
        [InlineData("-abc", "-abc.{0}.x.y", 60, false)]
        [InlineData("a23456789012345678901234567890123", "a23456789012345678901234567890123.{0}.x.y", 60, false)]
        [InlineData("alice", "bob.{0}.x.y", 60, false)]
        [InlineData("alice", "alice.{0}.x.y.z", 60, false)]
        [InlineData("alice", "alice.{0}.x+.y", 60, false)]
        [InlineData("alice", "alice.soon.x.y", 60, false)]
        [InlineData("alice", "alice.{0}.x.y", 0, false)]
        [InlineData("alice", "alice.{0}.x.y", 172860, true)]
        [InlineData("alice", "alice.{0}.x.y", 172861, false)]
        public void SaveKeepsOnlyValidSessions(string userId, string template, long offset, bool kept)
        {
            // Saved again when the second ticks over, so that the code sees the same now.
            long now;
            do
            {
                now = Now();
                cache.Save(Json(userId, template.Replace("{0}", (now + offset).ToString())));
            }
            while (Now() != now);
            // A three-character id passes; two or 33 characters or a leading hyphen fail. The
            // token must name the same user and have four dot parts with no plus sign. Its expiry
            // must be numeric, later than now, and no more than 172860 seconds ahead.
            Assert.Equal(kept, File.Exists(path));
        }

        [Fact]
        public void SaveRejectsOverlongToken()
        {
            // A token padded to 2049 characters is refused, so no file is written.
            cache.Save(Json("alice", Token("alice").PadRight(2049, 'x')));
            Assert.False(File.Exists(path));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadDeletesBrokenOrInvalidFile(bool encrypted)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = Encoding.UTF8.GetBytes(Json("alice", "alice.1000.abc.def"));
            if (encrypted)
                data = ProtectedData.Protect(data, Encoding.UTF8.GetBytes("RalsaZo.Desktop.Session.v1"), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(path, data);
            // Plain bytes and an expired encrypted session must both read as null and delete the
            // file.
            Assert.Null(cache.Read());
            Assert.False(File.Exists(path));
        }
    }
}
