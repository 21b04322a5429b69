/*
 * A new Terminal's State defaults to Initialized, the zero value.
 */
namespace Core.Database.Model;

public enum TerminalState
{
    Initialized,
    InitializationFailed
}
