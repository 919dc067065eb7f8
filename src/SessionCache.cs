/*
 * Keeps one remembered login session in a file encrypted with Windows DPAPI for the current user,
 * and turns it into a browser script. Save parses and validates JSON, then writes it through a
 * temporary file, or deletes the file if the input is invalid. Read decrypts and checks the file
 * again, and RestoreScript builds on Read. Save and Read share the path and the entropy bytes, so
 * a file can only be read back with both unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace RalsaZo
{
    public sealed class RememberedSession
    {
        public string userId { get; set; }
        public string token { get; set; }
    }

    public sealed class SessionCache
    {
        /// <summary>
        /// Passed to both Protect and Unprotect, so changing it makes existing files fail to
        /// decrypt, and Read then deletes them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalsaZo.Desktop.Session.v1");
        private readonly string path;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public SessionCache(string path) { this.path = path; }

        private static bool Valid(RememberedSession session)
        {
            if (session == null || session.userId == null || session.token == null || session.token.Length > 2048)
                return false;
            // The user id must be 3 to 32 characters from the lowercase set, and must not start
            // with _ or -.
            if (!Regex.IsMatch(session.userId, "^[a-z0-9][a-z0-9_-]{2,31}$"))
                return false;
            string[] parts = session.token.Split('.');
            long expires;
            // The token must have four dot-separated parts: the same user id, a whole-number
            // expiry in Unix seconds, then two URL-safe base64-style parts.
            if (parts.Length != 4 || parts[0] != session.userId || !long.TryParse(parts[1], out expires))
                return false;
            if (!Regex.IsMatch(parts[2], "^[A-Za-z0-9_-]+$") || !Regex.IsMatch(parts[3], "^[A-Za-z0-9_-]+$"))
                return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The expiry must be in the future and at most 48 hours plus 60 seconds ahead; with
            // now = 1000, the accepted values are 1001 to 173860.
            return expires > now && expires <= now + 172800 + 60;
        }

        public bool Clear()
        {
            try { if (File.Exists(path)) File.Delete(path); return true; }
            catch { return false; }
        }

        public bool Save(string value)
        {
            try
            {
                RememberedSession session = value == null ? null : json.Deserialize<RememberedSession>(value);
                // Bad input also removes any session already stored, and the result is whatever
                // Clear returns.
                if (!Valid(session))
                    return Clear();
                // Serializes the parsed object again rather than storing value, so unknown JSON
                // fields are dropped.
                byte[] clear = Encoding.UTF8.GetBytes(json.Serialize(session));
                byte[] encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temporary = path + ".tmp";
                File.WriteAllBytes(temporary, encrypted);
                // File.Replace needs the target file to exist, so the first save moves the file
                // instead.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                return true;
            }
            catch { return false; }
        }

        public RememberedSession Read()
        {
            try
            {
                if (!File.Exists(path)) return null;
                byte[] encrypted = File.ReadAllBytes(path);
                byte[] clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                RememberedSession session = json.Deserialize<RememberedSession>(Encoding.UTF8.GetString(clear));
                if (Valid(session)) return session;
            }
            catch { }
            // Reached when decryption or parsing fails or the session is no longer valid; a
            // missing file returned earlier.
            Clear();
            return null;
        }

        public string RestoreScript()
        {
            RememberedSession session = Read();
            if (session == null) return null;
            // The script only acts in the top-level window at that origin. It writes only if no
            // user is bound or the same user is bound, the expiry in seconds times 1000 is still
            // ahead of Date.now in milliseconds, and sessionStorage holds no session yet.
            return "(()=>{if(window.top!==window||location.origin!=='https://cardgame.example')return;" +
                "const s=" + json.Serialize(session) + ";" +
                "const bound=localStorage.getItem('ptcg-cloud-user-id');" +
                "if((!bound||bound===s.userId)&&Number(s.token.split('.')[1])*1000>Date.now()&&!sessionStorage.getItem('ptcg-cloud-session'))" +
                "sessionStorage.setItem('ptcg-cloud-session',JSON.stringify(s));})();";
        }
    }
}
