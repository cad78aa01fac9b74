using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Sitecore.ZalneVio
{
    /// <summary>
    /// Marks an exception whose message alone tells the user what went wrong, so hosts can print it
    /// without a stack trace.
    /// </summary>
    public interface IMessageOnlyException
    {
    }

    public static class GuardExtensions
    {
        public static T ThrowIfNull<T>(this T value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }

            return value;
        }

        public static string ThrowIfNullOrWhiteSpace(this string value, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("Value was null or white space.", parameterName);
            }

            return value;
        }
    }

    /// <summary>
    /// Matches values against patterns where '*' stands for any run of characters and '?' for one.
    /// </summary>
    public static class WildcardUtility
    {
        public static bool IsWildcardMatch(this string value, string pattern, bool caseSensitive = false)
        {
            if (value == null || pattern == null)
            {
                return false;
            }

            var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(value, regex, caseSensitive ? RegexOptions.Singleline : RegexOptions.Singleline | RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// Primary handler that asks for and transparently decompresses gzip, deflate and brotli replies.
    /// </summary>
    public class CompressionAwareHttpClientHandler : HttpClientHandler
    {
        public CompressionAwareHttpClientHandler()
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli;
        }
    }
}
