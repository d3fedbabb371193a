// Small working replacements for two outside libraries that no registry serves and Mono lacks:
// the AntiXss encoder (Microsoft.Security.Application) and JScript's global functions
// (Microsoft.JScript.GlobalObject.escape and encodeURIComponent). Written from their callers.
using System;
using System.Text;

namespace Microsoft.Security.Application
{
    public static class AntiXss
    {
        /// <summary>Keeps letters, digits, space, '.', ',', '-' and '_'; every other character becomes a numeric entity.</summary>
        public static string HtmlEncode(string input) { return Encode(input, "&#{0};"); }

        /// <summary>As HtmlEncode, for XML text and attributes.</summary>
        public static string XmlEncode(string input) { return Encode(input, "&#{0};"); }

        private static string Encode(string input, string format)
        {
            if (input == null) return null;
            StringBuilder sb = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                if (Char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == ',' || c == '-' || c == '_') sb.Append(c);
                else sb.AppendFormat(format, (int)c);
            }
            return sb.ToString();
        }
    }
}

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        private const string EscapeKeeps = "@*_+-./";
        private const string UriComponentKeeps = "-_.!~*'()";

        /// <summary>JavaScript's escape(): %XX below 256, %uXXXX above; letters, digits and @*_+-./ stay.</summary>
        public static string escape(object @string)
        {
            string s = Convert.ToString(@string);
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c < 128 && (Char.IsLetterOrDigit(c) || EscapeKeeps.IndexOf(c) >= 0)) sb.Append(c);
                else if (c < 256) sb.AppendFormat("%{0:X2}", (int)c);
                else sb.AppendFormat("%u{0:X4}", (int)c);
            }
            return sb.ToString();
        }

        /// <summary>JavaScript's encodeURIComponent(): UTF-8 bytes as %XX; letters, digits and -_.!~*'() stay.</summary>
        public static string encodeURIComponent(object uriComponent)
        {
            string s = Convert.ToString(uriComponent);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                char c = (char)b;
                if (b < 128 && (Char.IsLetterOrDigit(c) || UriComponentKeeps.IndexOf(c) >= 0)) sb.Append(c);
                else sb.AppendFormat("%{0:X2}", b);
            }
            return sb.ToString();
        }
    }
}
