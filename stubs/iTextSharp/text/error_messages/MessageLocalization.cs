/*
 * Stand-in for iTextSharp 5 (not the real library): the messages its exceptions carry, by key.
 */
using System.Collections.Generic;

namespace iTextSharp.text.error_messages
{
    public static class MessageLocalization
    {
        private static readonly Dictionary<string, string> messages = new Dictionary<string, string>
        {
            { "bad.user.password", "Bad user password" },
            { "bad.certificate.and.key", "Bad certificate and key." },
            { "unknown.hash.algorithm.1", "Unknown Hash Algorithm {1}" },
            { "unknown.key.algorithm.1", "Unknown Key Algorithm {1}" },
            { "document.already.pre.closed", "Document already pre closed." },
            { "the.document.has.no.pages", "The document has no pages." },
        };

        /// <summary>The message for a key, with {1}, {2} replaced by the arguments.</summary>
        public static string GetComposedMessage(string key, params object[] p)
        {
            string msg;
            if (!messages.TryGetValue(key, out msg)) msg = "No message found for " + key;
            for (int i = 0; i < p.Length; i++) msg = msg.Replace("{" + (i + 1) + "}", p[i] == null ? "null" : p[i].ToString());
            return msg;
        }
    }
}
