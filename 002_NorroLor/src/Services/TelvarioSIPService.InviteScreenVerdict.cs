#nullable enable

using System;
using System.Collections.Generic;

namespace NorroLor.Services;

public sealed partial class TelvarioSIPService : SIPService
{
    private sealed partial class InviteScreenPolicy
    {
        /// <summary>The answer to an incoming INVITE: 403 when it does not come from a PBX
        /// address, 404 when it is not for one of our extensions, 200 otherwise. An empty
        /// list means that check is not made.</summary>
        private uint Verdict(string source, string requestLine)
        {
            // Both sets are read under the lock and then used outside it, so one call sees a
            // single consistent pair even if another thread swaps either set meanwhile.
            HashSet<string> extensions, serverIps;
            lock (_lock)
            {
                extensions = _extensions;
                serverIps = _serverIps;
            }

            var host = HostPart(source);
            if (serverIps.Count > 0 && !serverIps.Contains(host))
            {
                _log.Info($"[ACL] INVITE from {source} refused (403): not a PBX address");
                return 403;
            }

            if (extensions.Count > 0)
            {
                // A request URI with no user part becomes "", which matches no extension unless ""
                // was listed.
                var user = RequestUser(requestLine) ?? "";
                if (!extensions.Contains(user))
                {
                    _log.Info($"[ACL] INVITE for '{user}' from {source} refused (404): not one of our extensions");
                    return 404;
                }
            }

            return 200;
        }

        /// <summary>The user part of a request line's URI, or null when it has none.</summary>
        public static string? RequestUser(string line)
        {
            var parts = line.Split(' ');
            if (parts.Length < 2) return null;

            var uri = parts[1];
            var colon = uri.IndexOf(':');
            // Strips only a "sip" or "sips" style scheme; "INVITE sip:201;x=1@pbx SIP/2.0" yields
            // "201".
            if (colon >= 0 && uri[..colon].StartsWith("sip", StringComparison.OrdinalIgnoreCase))
                uri = uri[(colon + 1)..];

            var at = uri.IndexOf('@');
            return at >= 0 ? uri[..at].Split(';')[0] : null;
        }
    }

    private enum CallTransition
    {
        Dialing,
        Ringing,
        Confirmed,
    }
}
