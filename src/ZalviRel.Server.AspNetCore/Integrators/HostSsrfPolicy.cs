using System.Net;
using System.Net.Sockets;

namespace ZalviRel.Server.AspNetCore.Integrators;

/// <summary>
/// Negative-deny SSRF classification of target hosts. The only intentional
/// exception is the loopback range so a developer can resolve the demo flow
/// against a local screen agent. Private RFC1918, link-local, unique-local
/// and unspecified addresses are classified as forbidden.
/// </summary>
public static class HostSsrfPolicy
{
    /// <summary>Outcome of classifying a target host token.</summary>
    public enum HostClass
    {
        /// <summary>Public IP literal or any hostname that is not a localhost label; no DNS lookup is performed.</summary>
        PublicOrHostname,

        /// <summary>127.0.0.0/8 IPv4, ::1 IPv6, <c>localhost</c> or a <c>*.localhost</c> label — explicit exception for the demo flow.</summary>
        Loopback,

        /// <summary>Private RFC1918 IPv4 (10/8, 172.16/12, 192.168/16), IPv4 link-local (169.254/16), IPv4 0.0.0.0/8, IPv6 unique-local (fc00::/7), IPv6 link-local, IPv6 unspecified (::), or an empty host.</summary>
        Forbidden,
    }

    /// <summary>
    /// Classify an IP literal or hostname token. Anything that does not parse
    /// as an IP literal is treated as a hostname (no DNS lookup) unless it is
    /// an obviously-localhost label.
    /// </summary>
    public static HostClass Classify(string host)
    {
        // Null, empty or whitespace-only hosts are Forbidden, so a missing host never falls
        // through to the hostname branch.
        if (string.IsNullOrWhiteSpace(host))
        {
            return HostClass.Forbidden;
        }

        if (IPAddress.TryParse(host, out IPAddress? ip))
        {
            // Loopback is tested first because it is the one intended exception and must win over
            // every deny rule below.
            if (IPAddress.IsLoopback(ip))
            {
                return HostClass.Loopback;
            }

            if (IsForbidden(ip))
            {
                return HostClass.Forbidden;
            }

            return HostClass.PublicOrHostname;
        }

        // Only tokens that are not IP literals reach here; "localhost" and labels such as
        // "app.localhost" count as loopback, case-insensitively.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return HostClass.Loopback;
        }

        // Plain hostname — no DNS resolution is performed here.
        return HostClass.PublicOrHostname;
    }

    /// <summary>True when the IP literal is in a forbidden family.</summary>
    public static bool IsForbidden(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (IPAddress.IsLoopback(ip))
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] v4 = ip.GetAddressBytes();
            if (v4[0] == 10)
            {
                return true;
            }

            if (v4[0] == 172 && v4[1] >= 16 && v4[1] <= 31)
            {
                return true;
            }

            if (v4[0] == 192 && v4[1] == 168)
            {
                return true;
            }

            if (v4[0] == 169 && v4[1] == 254)
            {
                return true;
            }

            if (v4[0] == 0)
            {
                return true;
            }

            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal)
            {
                return true;
            }

            // Only the exact unspecified address "::" matches here.
            if (ip.Equals(IPAddress.IPv6Any))
            {
                return true;
            }

            return false;
        }

        // Families other than IPv4 and IPv6 are not treated as forbidden.
        return false;
    }
}
