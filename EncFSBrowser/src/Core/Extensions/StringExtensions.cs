/*
 * Lets the static string tests for null-or-empty and null-or-whitespace be called in extension
 * style, which also works on a null reference.
 */
using System;

namespace EncFSBrowser.Core.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string str)
        {
            return String.IsNullOrEmpty(str);
        }

        public static bool IsNullOrWhiteSpace(this string str)
        {
            return String.IsNullOrWhiteSpace(str);
        }
    }
}
