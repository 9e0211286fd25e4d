/*
 * Turns free text into a lowercase, dash-separated slug. The text is decomposed with FormKD, and
 * then each character is kept, lowered, turned into a dash or dropped according to its Unicode
 * category. Finally, runs of dashes are collapsed and trimmed from both ends.
 */
using System;
using System.CodeDom;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BLL.Helpers
{
    public class ConvertHelper
    {
        public string ConvertToFriendlyUrl(string address)
        {
            // FormKD splits accented letters into a base letter and a combining mark; marks fall
            // through the switch and are dropped, so é becomes e. A null address throws here.
            string normalizedString = address.Normalize(NormalizationForm.FormKD);
            StringBuilder sb = new StringBuilder();

            foreach (char c in normalizedString)
            {
                // Categories not listed, such as connector or bracket punctuation, are skipped
                // without output.
                switch (CharUnicodeInfo.GetUnicodeCategory(c))
                {
                    case UnicodeCategory.OtherNotAssigned:
                        continue;
                    case UnicodeCategory.LowercaseLetter:
                    case UnicodeCategory.OtherLetter:
                    case UnicodeCategory.DecimalDigitNumber:
                    case UnicodeCategory.LetterNumber:
                    case UnicodeCategory.OtherNumber:
                    case UnicodeCategory.CurrencySymbol:
                        sb.Append(c);
                        break;
                    case UnicodeCategory.SpaceSeparator:
                    case UnicodeCategory.DashPunctuation:
                    case UnicodeCategory.OtherPunctuation:
                    case UnicodeCategory.MathSymbol:
                    case UnicodeCategory.ModifierSymbol:
                    case UnicodeCategory.OtherSymbol:
                        sb.Append('-');
                        break;
                    case UnicodeCategory.UppercaseLetter:
                    case UnicodeCategory.TitlecaseLetter:
                        sb.Append(Char.ToLowerInvariant(c));
                        break;
                }
            }

            var returnString = sb.ToString();

            // Example: "Hello, World!" gives "hello--world-" before this loop, "hello-world-"
            // after it, and "hello-world" after the trim below.
            while (returnString.Contains("--"))
                returnString = returnString.Replace("--", "-");

            while (returnString.EndsWith("-"))
                returnString = returnString.Substring(0, returnString.Length - 1);

            while (returnString.StartsWith("-"))
                returnString = returnString.Substring(1, returnString.Length - 1);

            returnString = returnString.Replace("ı", "i");//özel karakter dönüşümleri burada yapılabilir, azaltabilir
            return returnString;
        }
    }
}
