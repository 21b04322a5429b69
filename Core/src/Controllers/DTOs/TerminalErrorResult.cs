/*
 * Result code of a terminal's answer; Success is 0 and NoTerminal is 1.
 */
namespace Core.Controllers.DTOs;

public enum TerminalErrorResult
{
    Success,
    NoTerminal
}
