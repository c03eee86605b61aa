namespace BelriNo.Services.Credentials;

/// <summary>
/// A parsed, scheme-validated reference string such as
/// <c>gsm://&lt;name&gt;/&lt;version&gt;</c>,
/// <c>cfkv://smart-tokens/tok_x\2026:abc</c>, or
/// <c>wcm://winagent/worker-bearer</c>. Pure parsing only: no network, no I/O, no provider
/// instantiation.
/// </summary>
public sealed record CredentialReference(
    CredentialScheme Scheme,
    string Raw,
    string Primary,
    string? Secondary)
{
    /// <summary>Parse <paramref name="reference"/>; throws <see cref="FormatException"/> on any shape violation.</summary>
    public static CredentialReference Parse(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            throw new FormatException("credential reference is empty");
        }

        // schemeEnd <= 0 rejects both a missing "://" and an empty scheme, as in "://x".
        var schemeEnd = reference.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd <= 0)
        {
            throw new FormatException(
                $"credential reference '{Redact(reference)}' missing '<scheme>://' prefix");
        }

        var schemeName = reference[..schemeEnd].ToLowerInvariant();
        // Skips the three characters of "://".
        var body = reference[(schemeEnd + 3)..];
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new FormatException($"credential reference '{schemeName}://' has an empty body");
        }
        // A body holding CR or LF is refused before any scheme-specific parsing.
        if (body.Contains('\n') || body.Contains('\r'))
        {
            throw new FormatException("credential reference contains an illegal control character");
        }

        // Must list the same schemes as LooksLikeReference, or a value could be treated as a
        // reference yet fail to parse, or the reverse.
        return schemeName switch
        {
            "gsm" => ParseGsm(reference, body),
            "cfkv" => ParseCfkv(reference, body),
            "wcm" => ParseWcm(reference, body),
            "vaultrepo" => ParseVaultRepo(reference, body),
            _ => throw new FormatException($"unknown credential scheme '{schemeName}'"),
        };
    }

    /// <summary>
    /// A null input also yields false, since Parse reports it as a FormatException.
    /// </summary>
    public static bool TryParse(string reference, out CredentialReference? parsed)
    {
        try
        {
            parsed = Parse(reference);
            return true;
        }
        catch (FormatException)
        {
            parsed = null;
            return false;
        }
    }

    /// <summary>
    /// True when <paramref name="value"/> is a RECOGNIZED credential reference, i.e. starts
    /// with one of this type's known "&lt;scheme&gt;://" prefixes. A plain-text --key or a
    /// pasted -p password is NOT a reference, so it must keep flowing through the ordinary
    /// validation/use path. Lets a caller pass either form without the caller knowing which.
    /// </summary>
    public static bool LooksLikeReference(string? value) =>
        !string.IsNullOrEmpty(value) &&
        (value.StartsWith("gsm://", StringComparison.OrdinalIgnoreCase) ||
         value.StartsWith("cfkv://", StringComparison.OrdinalIgnoreCase) ||
         value.StartsWith("wcm://", StringComparison.OrdinalIgnoreCase) ||
         value.StartsWith("vaultrepo://", StringComparison.OrdinalIgnoreCase));

    /// <summary>Reject any '..' anywhere in the body.</summary>
    private static void RejectTraversal(string s)
    {
        // Matches any "..", not only a whole segment, so a key such as "a..b" is refused too.
        if (s.Contains(".."))
        {
            throw new FormatException("credential reference contains an illegal path segment");
        }
    }

    // gsm://<name> or gsm://<name>/<version>: the text before the first '/' is the primary part,
    // the rest the version, which defaults to "latest" when absent or blank.
    private static CredentialReference ParseGsm(string raw, string body)
    {
        RejectTraversal(body);

        // Only the first '/' splits: "name/1/2" gives version "1/2".
        var versionIdx = body.IndexOf('/');
        if (versionIdx < 0)
        {
            return new CredentialReference(CredentialScheme.Gsm, raw, body, "latest");
        }

        var name = body[..versionIdx];
        var version = body[(versionIdx + 1)..];
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new FormatException("gsm reference is missing a secret name");
        }
        if (string.IsNullOrWhiteSpace(version))
        {
            version = "latest";
        }

        return new CredentialReference(CredentialScheme.Gsm, raw, name, version);
    }

    // cfkv://<namespace>/<key>. Both parts non-empty; the key may itself contain '/'
    // (a key like "a/b" survives verbatim).
    private static CredentialReference ParseCfkv(string raw, string body)
    {
        RejectTraversal(body);

        var slash = body.IndexOf('/');
        // slash <= 0 covers no '/' and a leading '/'; the second test rejects a trailing '/',
        // which would leave an empty key.
        if (slash <= 0 || slash == body.Length - 1)
        {
            throw new FormatException("cfkv reference must be 'cfkv://<namespace>/<key>'");
        }
        var ns = body[..slash];
        var key = body[(slash + 1)..];
        if (string.IsNullOrWhiteSpace(ns) || string.IsNullOrWhiteSpace(key))
        {
            throw new FormatException("cfkv reference must be 'cfkv://<namespace>/<key>'");
        }

        return new CredentialReference(CredentialScheme.Cfkv, raw, ns, key);
    }

    // wcm://<target-namespace>/<target-name>, e.g. "wcm://winagent/worker-bearer".
    // The whole body is the Credential Manager target.
    private static CredentialReference ParseWcm(string raw, string body)
    {
        RejectTraversal(body);
        return new CredentialReference(CredentialScheme.Wcm, raw, body, null);
    }

    // vaultrepo://<file-path>, optionally suffixed with "#<jsonpath>", e.g.
    // "vaultrepo://secrets/app/token.json#token". Only the FIRST '#' separates the fragment.
    // The path is checked for '..' before leading '/' characters are trimmed.
    private static CredentialReference ParseVaultRepo(string raw, string body)
    {
        string? jsonPath = null;
        // The fragment is split off first, so the traversal check and trimming below apply to the
        // path alone.
        var hash = body.IndexOf('#');
        if (hash >= 0)
        {
            jsonPath = body[(hash + 1)..];
            body = body[..hash];
            if (string.IsNullOrWhiteSpace(jsonPath))
            {
                throw new FormatException("vaultrepo reference has an empty '#' jsonpath fragment");
            }
        }

        RejectTraversal(body);
        var path = body.TrimStart('/');
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new FormatException("vaultrepo reference is missing a path");
        }

        return new CredentialReference(CredentialScheme.VaultRepo, raw, path, jsonPath);
    }

    // Keep only a short prefix so a bad reference typed as a secret never dumps its full
    // body into an error/log line.
    private static string Redact(string s) => s.Length > 40 ? s[..40] + "…" : s;
}
