using System;

namespace Pelralio.Net {
    // The launcher starts the game with a single-use session ticket in its
    // environment; the game reads it once and unsets the variable.
    public static class LauncherHandoff {
        public const string TokenVariable = "PELRALIO_SESSION_TOKEN";
        public const string LauncherVariable = "BRIROVIO";

        /// <summary>
        /// Guards the one-time read so the environment is only touched on the first Take.
        /// </summary>
        static bool read;
        static string pending;
        public static bool Launched { get; private set; }

        // Read once, then cleared from the environment; later calls return null.
        public static string Take() {
            if (!read) {
                read = true;
                // Launched is captured in the same read, so it stays set after the token has been
                // handed out.
                var (token, launched) = Read(Environment.GetEnvironmentVariable);
                pending = token;
                Launched = launched;
                // Unset right after reading, so the ticket no longer sits in this process's
                // environment.
                Clear(Environment.SetEnvironmentVariable);
            }
            var taken = pending;
            // Cleared so only the first caller gets the token; later calls return null.
            pending = null;
            return taken;
        }

        // Pure decision, injectable: tests never touch the process environment.
        public static (string token, bool launched) Read(Func<string, string> get) {
            // Trimmed before validation, so stray whitespace around the token does not make it
            // invalid.
            var raw = get(TokenVariable)?.Trim();
            string token = IsValidToken(raw) ? raw : null;
            // Counts as launched with a valid token, or when the launcher variable is exactly "1"
            // even without one.
            return (token, token != null || get(LauncherVariable) == "1");
        }

        public static void Clear(Action<string, string> set) => set(TokenVariable, null);

        public static bool IsValidToken(string t) {
            // Accepts 16 to 512 characters; null or empty always fails.
            if (string.IsNullOrEmpty(t) || t.Length < 16 || t.Length > 512) return false;
            foreach (var c in t) {
                // Allows only ASCII letters and digits plus - _ . ~ + / =; any other character,
                // including a space, rejects the token.
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9')
                    && c != '-' && c != '_' && c != '.' && c != '~' && c != '+' && c != '/' && c != '=')
                    return false;
            }
            return true;
        }

        // Tests only: the next Take re-reads the environment.
        public static void ResetForTests() { read = false; pending = null; Launched = false; }
    }
}
