using System.Linq;

namespace Utilities.Formatting
{
    public static class CharacterFormatting
    {
        private const string FORBIDDEN_FOLDER_CHARACTERS = "<>:\"/\\|?*";

        /// <summary>
        /// Replaces every character that a Windows folder name may not hold by '_'.
        /// </summary>
        public static string ReplaceForbiddenFolderCharacters(string text)
        {
            return Replace(text, FORBIDDEN_FOLDER_CHARACTERS);
        }

        /// <summary>
        /// As ReplaceForbiddenFolderCharacters, but keeps the wildcards '*' and '?' and the separators '\' and ';'
        /// of a search pattern.
        /// </summary>
        public static string ReplaceForbiddenFolderCharactersExceptWildCard(string text)
        {
            return Replace(text, "<>:\"/|");
        }

        private static string Replace(string text, string forbidden)
        {
            if (text == null)
                return null;

            return new string(text.Select(c => forbidden.IndexOf(c) >= 0 || c < 32 ? '_' : c).ToArray());
        }
    }
}
