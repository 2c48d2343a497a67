using System.Globalization;
using System.Linq;
using System.Text;

namespace BBCSharp
{
    public static class TextExtensions
    {
        /// <summary>
        /// The form in which texts are compared: diacritics removed ("é" gives "e"), lower case,
        /// outer white space trimmed.
        /// </summary>
        public static string ReduceText(this string text)
        {
            var letters = text.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .ToArray();
            return new string(letters).Normalize(NormalizationForm.FormC).ToLowerInvariant().Trim();
        }
    }
}
