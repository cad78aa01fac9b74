/*
 * Emits YAML line by line, tracking indentation on a stack of levels, each a column plus whether a
 * list item has started there. Maps and comments go at the current content column; a list item
 * puts its dash at the level's column and shifts later maps two columns right. A new document
 * resets the stack. Output is UTF-8 without a BOM, with '\n' line ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml
{
    /// <summary>
    /// Writes the block-style YAML subset of serialized items: documents, "key: value" maps, list
    /// items ("- key: value") and comments. A value that would not read back as itself in plain
    /// style is written double-quoted with escapes, so every string reads back exactly.
    /// </summary>
    public class YamlWriter : IDisposable
    {
        private readonly StreamWriter _writer;
        private readonly Stack<(int Column, bool InListItem)> _levels = new Stack<(int, bool)>();

        public YamlWriter(Stream stream, int bufferSize)
        {
            _writer = new StreamWriter(stream, new UTF8Encoding(false), bufferSize, leaveOpen: true) { NewLine = "\n" };
            _levels.Push((0, false));
        }

        private int ContentColumn => _levels.Peek().Column + (_levels.Peek().InListItem ? 2 : 0);

        public Task WriteMapAsync(string key, string value = null)
        {
            // A null value writes a bare 'key:' to open a nested block, while an empty string is
            // written as "" so the two read back differently.
            return WriteLineAsync(new string(' ', ContentColumn) + key + ":" + (value == null ? string.Empty : " " + FormatScalar(value)));
        }

        public Task WriteBeginListItemAsync(string key, string value)
        {
            // The level stays marked as in a list item, so this entry's later maps and later
            // entries line up: '- ID: x' then '  Hint: y'.
            var level = _levels.Pop();
            _levels.Push((level.Column, true));
            return WriteLineAsync(new string(' ', level.Column) + "- " + key + ":" + (value == null ? string.Empty : " " + FormatScalar(value)));
        }

        public Task WriteCommentAsync(string comment)
        {
            return WriteLineAsync(new string(' ', ContentColumn) + "# " + comment);
        }

        public Task WriteBeginNewDocumentAsync()
        {
            _levels.Clear();
            _levels.Push((0, false));
            return WriteLineAsync("---");
        }

        public void IncreaseIndent()
        {
            // The new level starts at the current content column, e.g. 2 inside a list item at
            // column 0.
            _levels.Push((ContentColumn, false));
        }

        public void DecreaseIndent()
        {
            // The bottom level belongs to the document and is never popped.
            if (_levels.Count == 1)
            {
                throw new InvalidOperationException("Indent decreased below the document level.");
            }

            _levels.Pop();
        }

        public void Dispose()
        {
            _writer.Dispose();
        }

        internal static string FormatScalar(string value)
        {
            if (IsPlainSafe(value))
            {
                return value;
            }

            var builder = new StringBuilder("\"");
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (char.IsControl(c) || c == '\u2028' || c == '\u2029' || c == '\uFEFF')
                        {
                            builder.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }

                        break;
                }
            }

            return builder.Append('"').ToString();
        }

        private static bool IsPlainSafe(string value)
        {
            // Empty text, edge whitespace or a leading indicator character forces quotes: ' x'
            // would lose its space in the reader's trim, and "" must stay distinct from a missing
            // value.
            if (value.Length == 0 || char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1]) || "-?:,[]{}#&*!|>'\"%@`".IndexOf(value[0]) >= 0)
            {
                return false;
            }

            foreach (var c in value)
            {
                if (char.IsControl(c) || c == '\u2028' || c == '\u2029' || c == '\uFEFF')
                {
                    return false;
                }
            }

            // Quoted as well when the text holds ': ' or ' #' or ends with ':'; e.g. a: b is
            // written as "a: b".
            return !value.Contains(": ", StringComparison.Ordinal) && !value.Contains(" #", StringComparison.Ordinal) && !value.EndsWith(':');
        }

        private Task WriteLineAsync(string line)
        {
            return _writer.WriteLineAsync(line);
        }
    }
}
