using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Core.Database.Model;

/// <summary>
/// How a terminal is set up; stored with its terminal.
/// </summary>
[Owned]
public class TerminalModel
{
    public string PrinterAddress { get; set; }
    public string AdminUsername { get; set; }
    public string AdminPassword { get; set; }
    public int IdleTimeout { get; set; }
    public Dictionary<string, string> VendorSpecificParams { get; set; }
    public TerminalSmtpConfiguration Smtp { get; set; }
    public TerminalSnmpProfileConfiguration SnmpProfile { get; set; }
}
