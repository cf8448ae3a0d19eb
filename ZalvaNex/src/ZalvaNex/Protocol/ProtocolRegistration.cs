namespace ZalvaNex.Protocol;

/// <summary>
/// One HKCU registry VALUE to set for the ZalvaNex protocol registration. Plain
/// data describing the exact shell-open registration Windows needs — the
/// registration code in the shell writes these, it never branches on anything.
/// </summary>
public sealed class ProtocolRegistryEntry
{
    /// <summary>Key path relative to HKCU, e.g.
    /// <c>Software\Classes\zalvanex\shell\open\command</c>.</summary>
    public string HkcuSubKey { get; }

    /// <summary>Value name, or null for the key's "Default" value.</summary>
    public string? ValueName { get; }

    /// <summary>The exact value string to store.</summary>
    public string Value { get; }

    public ProtocolRegistryEntry(string hkcuSubKey, string? valueName, string value)
    {
        HkcuSubKey = hkcuSubKey;
        ValueName = valueName;
        Value = value;
    }

    public override string ToString()
    {
        // A null value name stands for the key's default value, shown here as "(Default)".
        var name = ValueName ?? "(Default)";
        return $"HKCU\\{HkcuSubKey}\\{name} = \"{Value}\"";
    }
}

/// <summary>
/// Pure derivation of the HKCU registry shape for the ZalvaNex URL protocol.
/// No registry, process, or platform calls here — the
/// shell applies this.
/// </summary>
public static class ProtocolRegistration
{
    /// <summary>Where user classes live under HKCU.</summary>
    public const string HkcuClassesRoot = @"Software\Classes";
    /// <summary>HKCU key for our scheme, rooted under the classes-root.</summary>
    public const string HkcuRootSubKey = HkcuClassesRoot + @"\zalvanex";
    /// <summary>Scheme display name on the protocol root.</summary>
    public const string FriendlyName = "URL:ZalvaNex Studio";

    /// <summary>Reject anything that could close the quoted command path early
    /// or smuggle another switch — fail fast, never normalize silently.
    /// Returns the trimmed, validated value.</summary>
    private static string Validate(string shellExePath)
    {
        // Throws on null, empty or whitespace paths instead of writing an empty command into the
        // registry.
        if (string.IsNullOrWhiteSpace(shellExePath))
            throw new ArgumentException("พาธของ shell executable ต้องไม่เป็นค่าว่างหรือช่องว่าง", nameof(shellExePath));
        var trimmed = shellExePath.Trim();
        // A double quote inside the path would end the quoted exe path early in the command
        // string, so it is rejected rather than escaped.
        if (trimmed.Contains('"'))
            throw new ArgumentException("พาธของ shell executable ต้องไม่มีเครื่องหมายคำพูดคู่ (\") เพื่อป้องกัน command injection", nameof(shellExePath));
        return trimmed;
    }

    /// <summary>Default-icon value: <c>"path",0</c>.</summary>
    public static string BuildDefaultIcon(string shellExePath)
    {
        var exe = Validate(shellExePath);
        // Example: C:\App\ZalvaNexShell.exe gives "C:\App\ZalvaNexShell.exe",0 with icon index 0.
        return '"' + exe + "\",0";
    }

    /// <summary>Open-command value: <c>"path" "%1"</c>.</summary>
    public static string BuildOpenCommand(string shellExePath)
    {
        var exe = Validate(shellExePath);
        // Example: C:\App\ZalvaNexShell.exe gives "C:\App\ZalvaNexShell.exe" "%1"; Windows puts the
        // launched URI in place of %1.
        return '"' + exe + "\" \"%1\"";
    }

    /// <summary>All registry values to set, in stable order: protocol root
    /// (friendly name + the empty <c>URL Protocol</c> marker), default icon,
    /// then the open command — the exact shape browsers/Start url-launchers
    /// expect for dispatch.</summary>
    public static IReadOnlyList<ProtocolRegistryEntry> BuildEntries(string shellExePath)
    {
        // Validated once here; the Build helpers validate the already-trimmed value again, which
        // is harmless.
        var exe = Validate(shellExePath);
        return new[]
        {
            new ProtocolRegistryEntry(HkcuRootSubKey, null, FriendlyName),
            new ProtocolRegistryEntry(HkcuRootSubKey, "URL Protocol", ""),
            new ProtocolRegistryEntry(HkcuRootSubKey + @"\DefaultIcon", null, BuildDefaultIcon(exe)),
            new ProtocolRegistryEntry(HkcuRootSubKey + @"\shell\open\command", null, BuildOpenCommand(exe)),
        };
    }
}
