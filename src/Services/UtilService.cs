/*
 * Returns snippets around keyword hits in a text; blank keywords are dropped and the rest
 * regex-escaped, so an empty set yields an empty list.
 */
using System.Text.RegularExpressions;

namespace MAUI.Blazor.Services
{
    public static class UtilService
    {
        public static List<string> ExtractKeywordContext(string text, List<string> keywords, int before, int after)
        {
            var results = new List<string>();

            // Anahtar kelimelerin kümesini oluşturuyoruz
            string keywordsPattern = string.Join("|", keywords.Where(i => !string.IsNullOrWhiteSpace(i)).Select(Regex.Escape));
            if (keywordsPattern.Length == 0)
            {
                return results;
            }

            // Önceki kelimeleri ve sonraki kelimeleri almak için Regex deseni
            string pattern = $@"(\S+\s)?({keywordsPattern})(\s\S+(\s\S+){{0,{after}}})?";


            // Eşleşmeleri buluyoruz
            foreach (Match match in Regex.Matches(text, pattern, RegexOptions.IgnoreCase))
            {
                results.Add(match.Value.Trim());
            }

            return results;
        }



    }
}
