/*
 * Reduces a path to its last segment, replaces each invalid file-name character with '_' and each
 * ".." with "__". Null or empty input is returned unchanged.
 */
using System.IO;
using System.Linq;

namespace VelneLio.CommonRuntime.Helper
{
    public static class StringExtensions
    {
        /// <summary>
        ///     sanitize filename/path
        /// </summary>
        public static string SanitizeFileName(this string @this)
        {
            if (string.IsNullOrEmpty(@this))
                return @this;

            var fileName = Path.GetFileName(@this);

            var ret =
                Path.GetInvalidFileNameChars()
                    .Aggregate(fileName, (current, invalidchar) => current.Replace(invalidchar, '_'));
            // The replacements do not overlap, so "..." becomes "__.".
            ret = ret.Replace("..", "__");

            return ret;
        }
    }
}
