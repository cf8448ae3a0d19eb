using Microsoft.Win32;
using ZalvaNex.Protocol;

/// <summary>
/// Plays the Studio shell's part (ZalvaNexShell.exe, not in this repository): says whether it was
/// launched as a protocol activation, then registers the zalvanex:// protocol under HKCU.
/// Usage: mono ProtocolExample.exe &lt;shellExePath&gt; [args…]
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: mono ProtocolExample.exe <shellExePath> [args...]");
            return 2;
        }
        IReadOnlyList<ProtocolRegistryEntry> entries;
        try
        {
            entries = ProtocolRegistration.BuildEntries(args[0]);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        Console.WriteLine("activation: " + (ProtocolUri.WantsActivation(args.Skip(1).ToArray()) ? "yes" : "no"));
        foreach (var entry in entries)
        {
            // A null value name is the key's default value, which the registry names "".
            using (var key = Registry.CurrentUser.CreateSubKey(entry.HkcuSubKey))
                key.SetValue(entry.ValueName ?? "", entry.Value);
            Console.WriteLine(entry);
        }
        return 0;
    }
}
