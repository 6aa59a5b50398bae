/*
 * Parses a start link in the SithsScheme scheme into an autostart token, an unblock token and a
 * multi-card flag, which are read-only from outside. All parsing happens in the constructor; after
 * that, only ClearUnblockToken changes the state.
 */
using System;
using System.Collections.Generic;

namespace Common.Models
{
    public class SithsUrl
    {
        public static readonly string SithsScheme = "siths";
        public static readonly string AutoStartTokenParameter = "autostarttoken";
        public static readonly string UnblockTokenParameter = "unblocktoken";
        public static readonly string MultiCardParameter = "multicard";

        private string autoStartToken;
        private string unblockToken;
        private bool multiCard;

        public string AutoStartToken
        {
            get => autoStartToken;
            private set => autoStartToken = value;
        }

        public string UnblockToken
        {
            get => unblockToken;
            private set => unblockToken = value;
        }

        public bool MultiCard
        {
            get => multiCard;
            private set => multiCard = value;
        }

        /// <summary>
        /// Parameters that are absent leave the tokens null and MultiCard false. For example, the
        /// query autostarttoken=abc&amp;multicard=true gives AutoStartToken "abc", UnblockToken
        /// null and MultiCard true. bool.Parse accepts only true or false, in any letter case, and
        /// throws FormatException for anything else.
        /// </summary>
        public SithsUrl(string url)
        {
            var dict = ParseKeyValuePairs(url);
            dict.TryGetValue(AutoStartTokenParameter, out autoStartToken);
            dict.TryGetValue(UnblockTokenParameter, out unblockToken);

            if (dict.TryGetValue(MultiCardParameter, out var multiCardParameter))
            {
                multiCard = bool.Parse(multiCardParameter);
            }
        }

        /// <summary>
        /// After this call, UnblockToken returns null.
        /// </summary>
        public void ClearUnblockToken()
        {
            unblockToken = null;
        }

        /// <summary>
        /// Returns an empty map unless the text is an absolute URI whose scheme equals SithsScheme.
        /// Uri reports schemes in lower case. Values are taken as they appear, without URL
        /// decoding, and keys are compared case-sensitively.
        /// </summary>
        private Dictionary<string, string> ParseKeyValuePairs(string url)
        {
            var dict = new Dictionary<string, string>();

            Uri.TryCreate(url, UriKind.Absolute, out var uri);

            if (uri != null && uri.Scheme == SithsScheme)
            {
                var paramIndex = url.IndexOf('?') + 1;

                // When '?' is the last character, paramIndex equals the length, so no pairs are
                // read.
                if (paramIndex < url.Length)
                {
                    var query = url.Substring(paramIndex);

                    foreach (var param in query.Split('&'))
                    {
                        var keyValuePair = param.Split('=');
                        // A pair that does not split into exactly two parts is dropped, so a value
                        // containing '=' is lost. A key given twice makes Add throw
                        // ArgumentException.
                        if (keyValuePair is { Length: 2 })
                        {
                            dict.Add(keyValuePair[0], keyValuePair[1]);
                        }
                    }
                }
            }

            return dict;
        }

    }
}
