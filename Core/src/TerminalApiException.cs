/*
 * Exception carrying a TerminalApiErrorDto whose Description becomes the exception message; Error
 * is written and read back during runtime serialization.
 */
using Core.Controllers.DTOs;
using System.Runtime.Serialization;

namespace Core;

[Serializable]
public class TerminalApiException : Exception
{
    public TerminalApiErrorDto Error { get; }

    /// <summary>
    /// Builds the DTO from a result code and text, so Message equals the given text.
    /// </summary>
    public TerminalApiException(TerminalErrorResult result, string message)
        : this(new TerminalApiErrorDto { Result = result, Description = message }) { }

    public TerminalApiException(TerminalApiErrorDto error) : base(error.Description)
    {
        Error = error;
    }

    protected TerminalApiException(
        SerializationInfo info,
        StreamingContext context) : base(info, context)
    {
        // Reads the entry named Error that GetObjectData writes.
        Error = (TerminalApiErrorDto)info.GetValue("Error", typeof(TerminalApiErrorDto))!;
    }

    /// <summary>
    /// Stores Error under the same name the serialization constructor reads; both must change
    /// together.
    /// </summary>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue("Error", Error);
    }
}
