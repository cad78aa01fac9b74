/*
 * Parses the line-based YAML that YamlWriter produces by pulling values per expected key instead
 * of building a tree. A one-line lookahead lets a caller test whether the next content line has a
 * given key and leave it in place when it does not; only a match consumes it. Callers call
 * AdvanceToNextYamlDocumentAsync first, then read keys in the order they were written; indentation
 * is ignored, so nesting is known only from that order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Filesystem.Formatting.Yaml
{
    /// <summary>
    /// Reads what YamlWriter writes, one expected key at a time: each call looks at the next "key:
    /// value" or "- key: value" line and takes it only when the key is the one asked for. Blank
    /// lines and comments are skipped. A line that cannot be read throws InvalidOperationException
    /// with its line number.
    /// </summary>
    public class YamlReader : IDisposable
    {
        private readonly StreamReader _reader;
        /// <summary>
        /// The next content line after a peek; null means nothing is buffered and the next read
        /// goes to the stream.
        /// </summary>
        private string _peekedLine;
        /// <summary>
        /// Counts every physical line read, blank and comment lines included, so messages point at
        /// real file lines.
        /// </summary>
        private int _lineNumber;

        public YamlReader(Stream stream, int bufferSize)
        {
            // Leaves the caller's stream open on dispose and honours a byte order mark if present,
            // else reads UTF-8.
            _reader = new StreamReader(stream, Encoding.UTF8, true, bufferSize, leaveOpen: true);
        }

        /// <summary>
        /// Moves past the next document marker ("---"); false at the end of the stream.
        /// </summary>
        public async Task<bool> AdvanceToNextYamlDocumentAsync()
        {
            string line;
            // Content lines before the marker are read and dropped; a file with no '---' is read
            // to its end and yields false.
            while ((line = await ReadContentLineAsync().ConfigureAwait(false)) != null)
            {
                if (IsDocumentMarker(line))
                {
                    return true;
                }
            }

            return false;
        }

        public async Task<string> ReadExpectedMapAsync(string key)
        {
            var (success, value) = await ReadOptionalMapAsync(key).ConfigureAwait(false);
            if (!success)
            {
                // The failed line is still buffered, so _lineNumber is that line's number; at the
                // end of the document it is the last line, hence the plus one.
                var found = await PeekContentLineAsync().ConfigureAwait(false);
                throw new InvalidOperationException(found == null
                    ? $"Expected key '{key}' at line {_lineNumber + 1}, but the document ended."
                    : $"Expected key '{key}' at line {_lineNumber}, but found '{found.Trim()}'.");
            }

            return value;
        }

        public async Task<Guid> ReadExpectedGuidMapAsync(string key)
        {
            var value = await ReadExpectedMapAsync(key).ConfigureAwait(false);
            if (!Guid.TryParse(value, out var guid))
            {
                throw new InvalidOperationException($"Key '{key}' at line {_lineNumber} was not a valid ID: '{value}'.");
            }

            return guid;
        }

        public async Task<(bool Success, string Value)> ReadOptionalMapAsync(string key)
        {
            var line = await PeekContentLineAsync().ConfigureAwait(false);
            // A '---' is never taken as a key, so reading stops at the start of the next document.
            if (line == null || IsDocumentMarker(line))
            {
                return (false, null);
            }

            var (lineKey, rawValue) = SplitLine(line);
            // A different key leaves the line buffered for the next call; this is how optional
            // keys and the end of a list are detected.
            if (!string.Equals(lineKey, key, StringComparison.Ordinal))
            {
                return (false, null);
            }

            _peekedLine = null;
            return (true, ParseScalar(rawValue));
        }

        public void Dispose()
        {
            _reader.Dispose();
        }

        private static bool IsDocumentMarker(string line) => line.TrimEnd() == "---";

        private (string Key, string Value) SplitLine(string line)
        {
            // Indentation and a list dash are dropped: '  - ID: abc' splits to ('ID', 'abc') and
            // 'MemberOf:' to ('MemberOf', null); the first ': ' separates, so a key cannot contain
            // one but a value can.
            var content = line.TrimStart(' ');
            if (content.StartsWith("- ", StringComparison.Ordinal))
            {
                content = content.Substring(2).TrimStart(' ');
            }

            var separator = content.IndexOf(": ", StringComparison.Ordinal);
            if (separator > 0)
            {
                return (content.Substring(0, separator), content.Substring(separator + 2));
            }

            if (content.EndsWith(':'))
            {
                return (content.Substring(0, content.Length - 1), null);
            }

            throw new InvalidOperationException($"Line {_lineNumber} is not a 'key: value' line: '{line.Trim()}'.");
        }

        private string ParseScalar(string raw)
        {
            if (raw == null)
            {
                return null;
            }

            // Only spaces are trimmed, so plain values lose edge spaces; the writer quotes any
            // value with leading or trailing whitespace.
            raw = raw.Trim(' ');
            if (raw.Length == 0)
            {
                return null;
            }

            // Single-quoted: the inner text with each doubled quote undone, so 'it''s' reads as
            // it's.
            if (raw[0] == '\'')
            {
                if (raw.Length < 2 || raw[raw.Length - 1] != '\'')
                {
                    throw new InvalidOperationException($"Unterminated quoted value at line {_lineNumber}.");
                }

                return raw.Substring(1, raw.Length - 2).Replace("''", "'");
            }

            if (raw[0] != '"')
            {
                return raw;
            }

            var builder = new StringBuilder();
            for (var i = 1; i < raw.Length; i++)
            {
                var c = raw[i];
                if (c == '"')
                {
                    if (i != raw.Length - 1)
                    {
                        throw new InvalidOperationException($"Unexpected text after the quoted value at line {_lineNumber}.");
                    }

                    return builder.ToString();
                }

                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }

                // A backslash as the last character leaves the loop and is reported as
                // unterminated.
                if (++i == raw.Length)
                {
                    break;
                }

                switch (raw[i])
                {
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case '0': builder.Append('\0'); break;
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    case '/': builder.Append('/'); break;
                    case 'u' when i + 4 < raw.Length && int.TryParse(raw.AsSpan(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code):
                        builder.Append((char)code);
                        i += 4;
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown escape '\\{raw[i]}' at line {_lineNumber}.");
                }
            }

            throw new InvalidOperationException($"Unterminated quoted value at line {_lineNumber}.");
        }

        private async Task<string> PeekContentLineAsync()
        {
            // Reads a new line only when none is buffered, so repeated peeks return the same line.
            return _peekedLine ??= await ReadContentLineAsync().ConfigureAwait(false);
        }

        private async Task<string> ReadContentLineAsync()
        {
            if (_peekedLine != null)
            {
                var peeked = _peekedLine;
                _peekedLine = null;
                return peeked;
            }

            string line;
            while ((line = await _reader.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                _lineNumber++;
                var trimmed = line.Trim();
                // Blank lines and whole-line comments starting with '#' are skipped; the returned
                // line keeps its indentation.
                if (trimmed.Length > 0 && !trimmed.StartsWith('#'))
                {
                    return line;
                }
            }

            return null;
        }
    }
}
