/*
 * Exception for installation failures that can carry the lines of a log alongside its message.
 */
using System.Runtime.Serialization;

namespace Core;

[Serializable]
public class InstallationException : Exception
{
    /// <summary>
    /// Starts as an empty list; only the message-and-log constructor replaces it, with the list
    /// passed in.
    /// </summary>
    public List<string> Log { get; set; } = new();

    public InstallationException()
    {
    }

    protected InstallationException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public InstallationException(string message) : base(message)
    {
    }

    public InstallationException(string message, List<string> log) : base(message)
    {
        Log = log;
    }

    public InstallationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
