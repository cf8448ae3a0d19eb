/*
 * Tests ProtocolRegistration, which turns the shell's exe path into the four per-user registry
 * values for the zalvanex URL scheme. It also tests ProtocolUri, which decides whether a URI or
 * the command-line arguments ask for activation.
 */
using Xunit;
using ZalvaNex.Protocol;

namespace ZalvaNex.Tests;

public class ProtocolTests
{
    [Fact]
    public void BuildEntriesGivesTheFourValuesInOrderWithTheTrimmedPath()
    {
        // The surrounding spaces are trimmed before the path is quoted.
        var entries = ProtocolRegistration.BuildEntries("  C:\\App\\ZalvaNexShell.exe ");
        Assert.Equal(new[]
        {
            "HKCU\\Software\\Classes\\zalvanex\\(Default) = \"URL:ZalvaNex Studio\"",
            "HKCU\\Software\\Classes\\zalvanex\\URL Protocol = \"\"",
            "HKCU\\Software\\Classes\\zalvanex\\DefaultIcon\\(Default) = \"\"C:\\App\\ZalvaNexShell.exe\",0\"",
            "HKCU\\Software\\Classes\\zalvanex\\shell\\open\\command\\(Default) = \"\"C:\\App\\ZalvaNexShell.exe\" \"%1\"\"",
        }, entries.Select(e => e.ToString()));
        Assert.Null(entries[0].ValueName);
        // Value holds the raw command without ToString's outer quotes. Windows replaces %1 with
        // the URI.
        Assert.Equal("\"C:\\App\\ZalvaNexShell.exe\" \"%1\"", entries[3].Value);
    }

    [Fact]
    public void ShellPathsThatAreEmptyOrHoldAQuoteAreRefused()
    {
        // Any quote is refused, even around a whole path, since the code adds its own quotes. The
        // ! only silences the nullable warning.
        foreach (var bad in new[] { null, "", "   ", "C:\\App\\Zalva\"Nex.exe", "\"C:\\App\\ZalvaNexShell.exe\"" })
        {
            var ex = Assert.Throws<ArgumentException>(() => ProtocolRegistration.BuildEntries(bad!));
            Assert.Equal("shellExePath", ex.ParamName);
            Assert.Throws<ArgumentException>(() => ProtocolRegistration.BuildOpenCommand(bad!));
        }
    }

    [Fact]
    public void OnlyTheExactActivationUriIsAnActivation()
    {
        // Matching ignores case and surrounding spaces, and allows one trailing slash.
        foreach (var yes in new[] { "zalvanex://open", "zalvanex://open/", "ZALVANEX://Open", "  zalvanex://open  " })
            Assert.True(ProtocolUri.IsActivationUri(yes), yes);
        foreach (var no in new[] { null, "", "zalvanex://open//", "zalvanex://opened", "zalvanex://claim", "open" })
            Assert.False(ProtocolUri.IsActivationUri(no), no);

        Assert.False(ProtocolUri.WantsActivation(null));
        Assert.False(ProtocolUri.WantsActivation(new string[0]));
        Assert.False(ProtocolUri.WantsActivation(new[] { "--minimized", "zalvanex://other" }));
        // An activation URI at any position among the arguments is enough.
        Assert.True(ProtocolUri.WantsActivation(new[] { "--minimized", "zalvanex://open", "x" }));
    }
}
