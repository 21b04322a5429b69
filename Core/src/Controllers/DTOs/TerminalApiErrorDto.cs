namespace Core.Controllers.DTOs;

/// <summary>
/// A terminal's answer to a call of the terminal API.
/// </summary>
public class TerminalApiErrorDto
{
    public TerminalErrorResult Result { get; set; }
    public string? Description { get; set; }
}
