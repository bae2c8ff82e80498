// Stand-in for the maker's framework (GALREVAN.Framework): paging request and text helpers.
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GALREVAN.Framework.Common
{
    public class PaginationRequest
    {
        public string? Sort { get; set; }
        public int? PageSize { get; set; }
        public int? CurrentPage { get; set; }
    }
}

namespace GALREVAN.Framework.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Turns a name into a code: accents dropped, lower case, every run of other characters
        /// made one '-'. For example, "Tài liệu Mới!" gives "tai-lieu-moi". No name gives no code.
        /// </summary>
        public static string? ToUniqueName(this string? name)
        {
            if (name is null)
                return null;

            var letters = name.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
            return Regex.Replace(new string(letters.ToArray()).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        }

        /// <summary>
        /// Normalizes a sort text such as " name, -createdOnDate" to "Name,-CreatedOnDate": keys
        /// trimmed, empty ones dropped, each property name starting upper case after its '-'.
        /// </summary>
        public static string FormatSortInput(this string sort)
        {
            return string.Join(",", sort.Split(',').Select(x => x.Trim()).Where(x => x.TrimStart('-').Length > 0)
                .Select(x => x.StartsWith('-') ? "-" + Capitalize(x[1..].Trim()) : Capitalize(x)));
        }

        private static string Capitalize(string key) => char.ToUpperInvariant(key[0]) + key[1..];
    }
}
