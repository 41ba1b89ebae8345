using System;
using System.Collections.Generic;

namespace Pelralio.Net {
    /// <summary>
    /// A call to the game server that did not succeed: the HTTP status (0 when no answer came) and
    /// the error body's code, message and details.
    /// </summary>
    public class ApiException : Exception {
        public readonly int Status;
        public readonly string Code;
        public readonly Dictionary<string, object> Details;

        public ApiException(int status, string code, string message, Dictionary<string, object> details = null, Exception inner = null)
            : base(message, inner) {
            Status = status;
            Code = code;
            Details = details;
        }

        /// <summary>
        /// details.retryAfterSeconds when the server sent it as a number; null otherwise.
        /// </summary>
        public int? RetryAfterSeconds {
            get {
                if (Details == null || !Details.TryGetValue("retryAfterSeconds", out var v) || v == null) return null;
                try { return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { return null; }
            }
        }
    }

    public static class ClientVersion {
        // Dotted numbers compared part by part ("0.10.0" is newer than "0.9.2"); a missing part
        // counts as 0 and a suffix after '-' or '+' is ignored. No minimum means nothing is older.
        public static bool IsOlder(string version, string minimum) {
            if (string.IsNullOrEmpty(minimum)) return false;
            var a = Parts(version);
            var b = Parts(minimum);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++) {
                long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x < y;
            }
            return false;
        }

        static long[] Parts(string v) {
            v = (v ?? "").Trim().TrimStart('v', 'V');
            int cut = v.IndexOfAny(new[] { '-', '+' });
            if (cut >= 0) v = v.Substring(0, cut);
            var parts = v.Split('.');
            var result = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++) long.TryParse(parts[i], out result[i]);
            return result;
        }
    }
}
