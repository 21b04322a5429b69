/*
 * Tests how a terminal turns its vendor parameter strings into typed settings, with a default for
 * each missing or unparsable value, and how a single command-line argument is quoted.
 */
using Ralvirix.Core;

namespace RalvirixCore.Tests;

public class ElraNoTests
{
    [Fact]
    public void VendorParametersFallBackToTheirDefaults()
    {
        var terminal = TestServices.NewElraNo("t", "127.0.0.9");

        Assert.Equal(InstallationType.Full, terminal.InstallationType);
        Assert.Equal(CustomOptions.None, terminal.CustomOptions);
        Assert.False(terminal.LogDebug);
        Assert.False(terminal.ValidateInstallCertificate);
        Assert.True(terminal.RejectUnauthorizedJobs);
        Assert.True(terminal.ConfigureSmtp);
        Assert.Equal(60, terminal.InstallTimeout);
        Assert.Null(terminal.AdminPin);
    }

    [Fact]
    public void VendorParametersAreParsed()
    {
        // installType 1 maps to Binaries. customOptions is split on commas with spaces trimmed,
        // and the unknown name is dropped without spoiling the known one.
        var terminal = TestServices.NewElraNo("t", "127.0.0.9", new()
        {
            ["installType"] = "1",
            ["customOptions"] = " enableJavaInstallerDevMode , Unknown",
            ["logDebugEnabled"] = "True",
            ["rejectUnauthorizedJobs"] = "false",
            ["installTimeout"] = "15",
            ["adminPin"] = "1234"
        });

        Assert.Equal(InstallationType.Binaries, terminal.InstallationType);
        Assert.Equal(CustomOptions.EnableJavaInstallerDevMode, terminal.CustomOptions);
        Assert.True(terminal.LogDebug);
        Assert.False(terminal.RejectUnauthorizedJobs);
        Assert.Equal(15, terminal.InstallTimeout);
        Assert.Equal("1234", terminal.AdminPin);
    }

    [Fact]
    public void BadVendorParametersGiveTheDefaults()
    {
        // None of these values parse: 7 is no defined installation type, and yes and soon are
        // neither a boolean nor a number, so every property keeps its default.
        var terminal = TestServices.NewElraNo("t", "127.0.0.9", new()
        {
            ["installType"] = "7",
            ["customOptions"] = "nothing",
            ["configureSmtp"] = "yes",
            ["installTimeout"] = "soon"
        });

        Assert.Equal(InstallationType.Full, terminal.InstallationType);
        Assert.Equal(CustomOptions.None, terminal.CustomOptions);
        Assert.True(terminal.ConfigureSmtp);
        Assert.Equal(60, terminal.InstallTimeout);
    }

    [Theory]
    [InlineData(null, "\"\"")]
    [InlineData("", "\"\"")]
    [InlineData("plain", "\"plain\"")]
    [InlineData("with space", "\"with space\"")]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData(@"C:\dir\", @"""C:\dir\\""")]
    [InlineData(@"a\\""b", @"""a\\\\\""b""")]
    public void QuoteKeepsTheArgumentWhole(string? value, string expected)
    {
        // For example, C:\dir\ keeps its inner backslash, since no quote follows it, but doubles
        // the last one so it cannot escape the closing quote. In a\\"b the two backslashes before
        // the quote become four, plus one more that escapes the quote.
        Assert.Equal(expected, CommandLineArgument.Quote(value));
    }
}
