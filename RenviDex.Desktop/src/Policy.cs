/*
 * Checks URLs against the app's origin and turns "renvidex:" deep links into in-app paths.
 * IsAppUrl is the base check, and IsAuthStartUrl and CanRequestNotifications build on it.
 * CallbackPath never passes the incoming query through: it copies a fixed set of keys into a fresh
 * collection and then serializes it.
 */
using System;
using System.Collections.Specialized;
using System.Web;

namespace RenviDex.Desktop {
    internal static class Policy {
        internal const string AppOrigin = "https://renvidex.example";
        internal const string Product = "RenviDexDesktop/1.0.3";

        internal static bool IsAppUrl(string value, string origin) {
            Uri url, allowed;
            return Uri.TryCreate(value, UriKind.Absolute, out url) &&
                Uri.TryCreate(origin, UriKind.Absolute, out allowed) &&
                url.Scheme == allowed.Scheme && url.Host == allowed.Host && url.Port == allowed.Port &&
                string.IsNullOrEmpty(url.UserInfo);
        }

        /// <summary>
        /// The path must be exactly "/auth/desktop/start", compared case-sensitively. There must be
        /// no fragment and a non-empty "authorize" query value.
        /// </summary>
        internal static bool IsAuthStartUrl(string value, string origin) {
            Uri url;
            return IsAppUrl(value, origin) &&
                Uri.TryCreate(value, UriKind.Absolute, out url) &&
                url.AbsolutePath == "/auth/desktop/start" &&
                string.IsNullOrEmpty(url.Fragment) &&
                !string.IsNullOrEmpty(HttpUtility.ParseQueryString(url.Query)["authorize"]);
        }

        internal static bool CanRequestNotifications(string requester, string document, string origin,
                bool userInitiated) {
            // All three conditions must hold: a user gesture, plus both the requesting frame and
            // the top document on the app origin.
            return userInitiated && IsAppUrl(requester, origin) && IsAppUrl(document, origin);
        }

        /// <summary>
        /// User-info is refused on web links only: in a mailto address it is the mailbox name.
        /// </summary>
        internal static bool IsExternalUrl(string value) {
            // Because && binds tighter than ||, mailto passes on its own. Other schemes such as
            // file return false.
            Uri url;
            return Uri.TryCreate(value, UriKind.Absolute, out url) && (url.Scheme == "mailto" ||
                string.IsNullOrEmpty(url.UserInfo) && (url.Scheme == "https" || url.Scheme == "http"));
        }

        private static string SafeNext(string value) {
            return string.IsNullOrEmpty(value) || !value.StartsWith("/") || value.StartsWith("//") ||
                value.Contains("\\") ? "/" : value;
        }

        /// <summary>
        /// Turns a "renvidex:" deep link into an in-app path, or null when it is malformed, longer
        /// than 8192 characters, or carries user-info, a port or a fragment.
        /// </summary>
        internal static string CallbackPath(string value) {
            Uri url;
            if (string.IsNullOrEmpty(value) || value.Length > 8192 || !Uri.TryCreate(value, UriKind.Absolute, out url) ||
                url.Scheme != "renvidex" || !string.IsNullOrEmpty(url.UserInfo) || url.Port != -1 ||
                !string.IsNullOrEmpty(url.Fragment)) return null;
            // An empty ParseQueryString result serves as the output builder; its ToString
            // URL-encodes the values.
            NameValueCollection q = HttpUtility.ParseQueryString(url.Query);
            NameValueCollection next = HttpUtility.ParseQueryString("");
            if (url.Host == "auth" && url.AbsolutePath == "/callback") {
                // Keys that are missing or have empty values are skipped.
                foreach (string key in new[] { "code", "error", "error_code", "error_description" })
                    if (!string.IsNullOrEmpty(q[key])) next[key] = q[key];
                // A callback carrying neither a code nor an error is rejected.
                if (next["code"] == null && next["error"] == null) return null;
                next["next"] = SafeNext(q["next"]);
                return "/auth/callback?" + next;
            }
            Guid workspaceId;
            if (url.Host != "calendar" || url.AbsolutePath != "/desktop" ||
                !Guid.TryParse(q["workspaceId"], out workspaceId)) return null;
            string google = q["google"];
            // The comparison is exact and case-sensitive, so "Connected" is rejected.
            if (google != "select" && google != "connected" && google != "error") return null;
            next["google"] = google;
            Guid connection;
            // An unparseable connection value is dropped rather than rejecting the link.
            if (Guid.TryParse(q["connection"], out connection)) next["connection"] = connection.ToString();
            // Any incoming code is ignored; the error case always gets this fixed code.
            if (google == "error") next["code"] = "DESKTOP_CONNECTION_FAILED";
            return "/w/" + workspaceId + "/calendar?" + next;
        }
    }
}
