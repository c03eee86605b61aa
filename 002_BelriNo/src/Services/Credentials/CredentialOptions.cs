namespace BelriNo.Services.Credentials;

/// <summary>Bound from the agent's <c>Credentials:*</c> configuration section.</summary>
public sealed class CredentialOptions
{
    /// <summary>
    /// Scheme name to resolve when a caller asks for a "default" secret, e.g.
    /// <c>"vaultrepo"</c>, <c>"gsm"</c> or <c>"cfkv"</c>. Kept configurable so an operator can
    /// switch the default without a code change.
    /// </summary>
    public string DefaultProvider { get; set; } = "vaultrepo";

    /// <summary>
    /// Initialised here so a missing subsection still binds to an object holding the defaults below
    /// rather than null.
    /// </summary>
    public GsmOptions Gsm { get; set; } = new();
    public CfkvOptions Cfkv { get; set; } = new();
    public VaultRepoOptions VaultRepo { get; set; } = new();

    public sealed class GsmOptions
    {
        public string ProjectId { get; set; } = "";
        public string ServiceAccountKeyPath { get; set; } = "";
    }

    public sealed class CfkvOptions
    {
        /// <summary>
        /// Empty by default; CfkvCredentialProvider then fails each cfkv resolve instead of the
        /// host failing at startup.
        /// </summary>
        public string WorkerBaseUrl { get; set; } = "";

        /// <summary>
        /// Itself an opaque credential reference (typically a <c>wcm://</c> ref in production)
        /// resolved at request time when present. Keeps the worker bearer out of plaintext
        /// config; left empty in tests, which supply a plain bearer directly.
        /// </summary>
        public string BearerRef { get; set; } = "";
    }

    /// <summary>Git-backed vault repository options.</summary>
    public sealed class VaultRepoOptions
    {
        public string RootPath { get; set; } = "";
        public string RemoteUrl { get; set; } = "";
        public string Branch { get; set; } = "main";

        /// <summary>Credential reference for the git token; must not itself be a <c>vaultrepo://</c> reference.</summary>
        public string GitTokenRef { get; set; } = "";
        public string GitUsername { get; set; } = "x-access-token";
        /// <summary>
        /// 300 seconds is five minutes.
        /// </summary>
        public int PullIntervalSeconds { get; set; } = 300;
    }
}
