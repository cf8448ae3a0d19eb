namespace ZalvaNex.Protocol;

/// <summary>
/// Pure ZalvaNex URL-protocol glue: the HKCU registry
/// VALUES a normal desktop app registers so Windows launches our shell
/// (`ZalvaNexShell.exe "zalvanex://open"`). URI construction only — no
/// registry, process, or platform APIs here (those live in
/// <c>ProtocolRegistration</c>). Activation results are interpreted only in
/// this shape; never as general shell routing of inbound command strings —
/// the activation handler is a claim/focus adapter.
/// </summary>
public static class ProtocolUri
{
    public const string Scheme = "zalvanex";
    public const string ActivateHost = "open";
    public const string ActivateUri = Scheme + "://" + ActivateHost;   // zalvanex://open
    /// <summary>OS-launch shape: exact <c>zalvanex://open</c> (or with a trailing
    /// slash). Anything else is not an activation request.</summary>
    public static bool IsActivationUri(string? value)
    {
        // Null, empty or whitespace-only input is never an activation.
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value.Trim();
        return string.Equals(v, ActivateUri, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(v, ActivateUri + "/", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>True when the shell was launched with a protocol activation
    /// argument (the exact activation URI in argv) — no other command-line shape
    /// is interpreted. Any activation argument WINS over the normal launch/claim
    /// path (shell hard rule): Windows launches one handler process per press,
    /// so shell-side dedup of a multi-arg launch is impossible; interpreting the
    /// `zalvanex://open` argument as the sole semantic prevents the same activation
    /// from claiming/starting twice. No arguments at all is never an activation.</summary>
    public static bool WantsActivation(string[]? args)
        => args != null && args.Any(arg => IsActivationUri(arg));
}
