/*
 * Checks that a parsed update manifest is signed with a known RSA key, that its signature
 * verifies, and that it applies to this client. Refusal reads top-level string fields through
 * Text, picks the PEM key by sig_kid, and checks an RS256 signature over the bytes WriteCanonical
 * produces. It checks platform, version and age only once the signature has verified. Refusal
 * returns the first refusal reason it hits, or null to accept.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorroLor.Services;

/// <summary>
/// Verification of signed update manifests.
/// This public key is compiled into every client and is the trust root: a manifest
/// that does not verify against it is refused.
/// </summary>
public static class PortalSignature
{
    /// <summary>
    /// Keyed by the manifest's sig_kid value, so a manifest naming any other id is refused before
    /// any signature check.
    /// </summary>
    private static readonly Dictionary<string, string> ManifestKeysPem = new()
    {
        ["alsatia-portal-manifest-2026-10"] = """
            -----BEGIN PUBLIC KEY-----
            MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAwf/jmThaLTy01ydgmNpU
            7pBZBYLnngNFrd/8te/HWQymR+PwXsAlJ1wWezYKxpQEACshlAZJRcZ69sErNDlN
            A03gfw5FyOqXkRjB64lNVZelF7Wwyk6jy7AvphaYGLoZiVrQuAB+eLvs4FNUIi3u
            rx0Z503pceGBzKOd9BLXOCeu99ATzRdP+0tNIC41Ywz6qGvefaBtn5J0G5V/aThW
            /SabpHfBcJZumy1JRIc2svlfSVBIlmM/34KY3fUV0yU0VNaWHa1X4flQskbpBBh9
            +sc4Ofuv2c4VcfFghDNMf4ylZQcQpPyS3TaQxVZR+xL8UiqLQGD0ak0SwO2rKuPO
            pqnHj/gUMtS4ddx1Uz/GlrSPFS4TAc4EbyXBa5IW2R9XROEzpUbXIwPDrBYhGlGu
            Cp+BMGvkZzgH4uqKEArw/suxPu0iTn6JLXgs+yVial54OCgItHDjr9qM5xbPzk4y
            Us8ZTxNChR1ULugEclYGvsjXm5rWUvRiHEAQcatED8I3AgMBAAE=
            -----END PUBLIC KEY-----
            """,
    };

    /// <summary>
    /// null when the manifest must be accepted, else the reason it is refused or
    /// ignored.
    /// </summary>
    public static string? Refusal(JsonElement root, string platform, string currentVersion)
    {
        // Every later check reads top-level properties, which needs an object.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return "not an object";
        }
        // Text yields null for a missing or non-string property, so a numeric sig or sig_kid
        // counts as unsigned.
        var kid = Text(root, "sig_kid");
        var sigText = Text(root, "sig");
        if (kid is null || sigText is null)
        {
            return "unsigned";
        }
        // A missing or non-string sig_alg also gives null and is refused here.
        if (Text(root, "sig_alg") != "RS256")
        {
            return "sig_alg is not RS256";
        }
        if (!ManifestKeysPem.TryGetValue(kid, out var pem))
        {
            return $"unknown sig_kid '{kid}'";
        }
        byte[] sig;
        try
        {
            sig = Convert.FromBase64String(sigText);
        }
        catch (FormatException)
        {
            return "sig is not base64";
        }
        // The signed text is the canonical form of the whole manifest minus the top-level sig and
        // sig_alg; sig_kid and every other field stay in, so editing any of them breaks
        // verification.
        var canonical = new StringBuilder();
        WriteCanonical(canonical, root, skipSignature: true);
        using var key = RSA.Create();
        key.ImportFromPem(pem);
        // RS256 here means PKCS#1 v1.5 padding over the SHA-256 hash of the UTF-8 canonical text.
        if (!key.VerifyData(
                Encoding.UTF8.GetBytes(canonical.ToString()),
                sig,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
        {
            return "signature does not verify";
        }
        // These content checks run only after verification, so their reasons describe signed
        // manifests.
        if (Text(root, "platform") != platform)
        {
            return $"platform is not {platform}";
        }
        if (Text(root, "current_version") != currentVersion)
        {
            return $"current_version is not {currentVersion}";
        }
        // A missing issued_at reaches TryParse as null, which fails; AssumeUniversal reads a
        // timestamp without an offset as UTC.
        if (!DateTimeOffset.TryParse(
                Text(root, "issued_at"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var issuedAt))
        {
            return "no issued_at";
        }
        // Example: issued 25 hours ago gives 25h > 24h and is refused; exactly 24 hours still
        // passes.
        if (DateTimeOffset.UtcNow - issuedAt > TimeSpan.FromHours(24))
        {
            return $"issued_at {issuedAt:u} is older than 24 hours";
        }
        return null;
    }

    /// <summary>
    /// The canonical form of a manifest. Objects with keys in codepoint order (an empty
    /// object as []), arrays in order, strings as plain UTF-8 with the standard escapes
    /// and every other control character as \u00XX, no whitespace, no non-ASCII escaping.
    /// </summary>
    public static void WriteCanonical(StringBuilder b, JsonElement value, bool skipSignature = false)
    {
        // Recursive calls do not pass skipSignature, so sig and sig_alg nested deeper than the top
        // level are kept.
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Sorted with StringComparer.Ordinal; OrderBy is stable, so duplicate keys are all
                // written, in document order.
                var props = value.EnumerateObject()
                    .Where(p => !skipSignature || (p.Name != "sig" && p.Name != "sig_alg"))
                    .OrderBy(p => p.Name, StringComparer.Ordinal)
                    .ToList();
                // An object left empty by the filter is also written as [].
                if (props.Count == 0)
                {
                    b.Append("[]");
                    break;
                }
                b.Append('{');
                for (var i = 0; i < props.Count; i++)
                {
                    if (i > 0) { b.Append(','); }
                    Quote(b, props[i].Name);
                    b.Append(':');
                    WriteCanonical(b, props[i].Value);
                }
                b.Append('}');
                break;
            case JsonValueKind.Array:
                b.Append('[');
                var first = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!first) { b.Append(','); }
                    first = false;
                    WriteCanonical(b, item);
                }
                b.Append(']');
                break;
            case JsonValueKind.String:
                Quote(b, value.GetString()!);
                break;
            case JsonValueKind.Number:
                // Numbers keep their raw spelling, so 1 and 1.0 give different canonical text and
                // different signatures.
                b.Append(value.GetRawText());
                break;
            case JsonValueKind.True:
                b.Append("true");
                break;
            case JsonValueKind.False:
                b.Append("false");
                break;
            // Null is the remaining kind here, written as the literal null.
            default:
                b.Append("null");
                break;
        }
    }

    private static void Quote(StringBuilder b, string text)
    {
        b.Append('"');
        // Enumerating runes keeps a surrogate pair together, so a supplementary character is
        // written as itself.
        foreach (var rune in text.EnumerateRunes())
        {
            switch (rune.Value)
            {
                case '"':
                    b.Append("\\\"");
                    break;
                case '\\':
                    b.Append("\\\\");
                    break;
                case '\b':
                    b.Append("\\b");
                    break;
                case '\f':
                    b.Append("\\f");
                    break;
                case '\n':
                    b.Append("\\n");
                    break;
                case '\r':
                    b.Append("\\r");
                    break;
                case '\t':
                    b.Append("\\t");
                    break;
                // Both line and paragraph separators are escaped although other non-ASCII text is
                // written raw.
                case 0x2028:
                    b.Append("\\u2028");
                    break;
                case 0x2029:
                    b.Append("\\u2029");
                    break;
                default:
                    if (rune.Value < 0x20)
                    {
                        b.Append($"\\u{rune.Value:x4}");
                    }
                    else
                    {
                        b.Append(rune.ToString());
                    }
                    break;
            }
        }
        b.Append('"');
    }

    /// <summary>
    /// Returns a top-level property only when it is a JSON string; other kinds give null, like a
    /// missing key.
    /// </summary>
    private static string? Text(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }
}
