/*
 * Re-indents JSON text one character at a time without parsing it. Brackets open and close lines
 * with four spaces per nesting level, commas start new lines and colons get a trailing space. A
 * quote flag switches all of this off inside string values, and a small ForEach extension writes
 * the indent runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace SyriVia
{
    public class JsonHelper
    {
        private const string INDENT_STRING = "    ";
        /// <summary>
        /// Whitespace in the input is copied as is, so already-indented JSON gains extra spaces.
        /// Example: "{}" becomes "{", a newline with four spaces, a newline, then "}". More closers
        /// than openers drive indent negative, and Enumerable.Range then throws.
        /// </summary>
        public static string FormatJson(string str)
        {
            var indent = 0;
            var quoted = false;
            var sb = new StringBuilder();
            for (var i = 0; i < str.Length; i++)
            {
                var ch = str[i];
                switch (ch)
                {
                    case '{':
                    case '[':
                        sb.Append(ch);
                        if (!quoted)
                        {
                            sb.AppendLine();
                            // indent is raised before Range, so the new line carries the deeper
                            // level.
                            Enumerable.Range(0, ++indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        break;
                    case '}':
                    case ']':
                        if (!quoted)
                        {
                            sb.AppendLine();
                            // indent is lowered before Range, so the closer lines up with its
                            // opener's level.
                            Enumerable.Range(0, --indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        sb.Append(ch);
                        break;
                    case '"':
                        sb.Append(ch);
                        bool escaped = false;
                        var index = i;
                        // Counts the backslashes just before the quote; an odd count means the
                        // quote is escaped. Example: \" keeps quoted unchanged, while \\" toggles
                        // it.
                        while (index > 0 && str[--index] == '\\')
                            escaped = !escaped;
                        if (!escaped)
                            quoted = !quoted;
                        break;
                    case ',':
                        sb.Append(ch);
                        if (!quoted)
                        {
                            sb.AppendLine();
                            Enumerable.Range(0, indent).ForEach(item => sb.Append(INDENT_STRING));
                        }
                        break;
                    case ':':
                        sb.Append(ch);
                        if (!quoted)
                            sb.Append(" ");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// ForEach runs the action at once, for each element in order.
    /// </summary>
    static class Extensions
    {
        public static void ForEach<T>(this IEnumerable<T> ie, Action<T> action)
        {
            foreach (var i in ie)
            {
                action(i);
            }
        }
    }
}
