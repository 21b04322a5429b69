/*
 * Wraps a value in double quotes so that a Windows-style command-line parser reads it back as one
 * argument, escaping only the backslashes that come before a quote or before the closing quote. A
 * null or empty value becomes a pair of empty quotes.
 */
using System.Text;

namespace Ralvirix.Core
{
    internal static class CommandLineArgument
    {
        public static string Quote(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return "\"\"";

            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // A run of n backslashes before a quote becomes 2n+1 so the quote stays
                    // literal: one backslash then a quote is written as three backslashes then the
                    // quote.
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                }
                else
                {
                    builder.Append('\\', backslashes);
                    builder.Append(c);
                }

                backslashes = 0;
            }

            // Trailing backslashes are doubled so the last one doesn't escape the closing quote.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
