/*
 * One STOMP frame as text: the command, a line per header, an empty line and the body, ended by
 * a NUL. Of a header that is repeated, the first one counts.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CardMgmt.Stomp
{
    public class StompFrame
    {
        public string Command { get; }

        public Dictionary<string, string> Headers { get; }

        public string Body { get; }

        public StompFrame(string command, Dictionary<string, string> headers, string body = "")
        {
            Command = command;
            Headers = headers;
            Body = body;
        }

        public override string ToString()
        {
            var frame = new StringBuilder(Command).Append('\n');
            foreach (var header in Headers)
                frame.Append(header.Key).Append(':').Append(header.Value).Append('\n');

            return frame.Append('\n').Append(Body).Append('\0').ToString();
        }

        /// <summary>
        /// Null for a frame without a header end, such as a heart-beat.
        /// </summary>
        public static StompFrame Parse(string text)
        {
            var headerEnd = text.IndexOf("\n\n", StringComparison.Ordinal);
            if (headerEnd < 0)
                return null;

            var lines = text.Substring(0, headerEnd).Split('\n');
            var headers = new Dictionary<string, string>();
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                    headers.TryAdd(lines[i].Substring(0, colon), lines[i].Substring(colon + 1));
            }

            return new StompFrame(lines[0].Trim(), headers, text.Substring(headerEnd + 2).TrimEnd('\0', '\n', '\r'));
        }
    }
}
