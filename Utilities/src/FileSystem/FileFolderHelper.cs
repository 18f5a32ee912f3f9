using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Utilities.FileSystem
{
    /// <summary>
    /// File and folder look-ups used while sorting drives and building copy queues.
    /// </summary>
    public static class FileFolderHelper
    {
        private static readonly char[] m_InvalidNameCharacters = "<>:\"|?*".ToCharArray().Concat(Enumerable.Range(0, 32).Select(i => (char)i)).ToArray();

        public static bool FileOrFolderExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// Expands an 8.3 short path to its long form; paths on this system have no short form, so the path comes
        /// back as it is.
        /// </summary>
        public static string GetLongPathName(string path)
        {
            return path;
        }

        /// <summary>
        /// The files directly in the folder. Files whose names are invalid on Windows, or that can't be read, are
        /// returned in invalidItems instead.
        /// </summary>
        public static string[] GetFilesFromDirectory(string directory, ref string[] invalidItems, string searchPattern)
        {
            return SplitValid(() => Directory.GetFiles(directory, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern), directory, ref invalidItems);
        }

        /// <summary>
        /// The folders directly in the folder. Folders whose names are invalid on Windows, or that can't be read,
        /// are returned in invalidFolders instead.
        /// </summary>
        public static string[] GetDirectoriesFromDirectory(string directory, ref string[] invalidFolders)
        {
            return SplitValid(() => Directory.GetDirectories(directory), directory, ref invalidFolders);
        }

        private static string[] SplitValid(Func<string[]> getEntries, string directory, ref string[] invalid)
        {
            string[] entries;
            try
            {
                entries = getEntries();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                invalid = new[] { directory };
                return new string[0];
            }

            var valid = entries.Where(e => Path.GetFileName(e).IndexOfAny(m_InvalidNameCharacters) < 0).ToArray();
            invalid = entries.Except(valid).ToArray();
            return valid;
        }

        /// <summary>
        /// The pattern is a ';' list. In an entry split at '\' the first segment is matched against the volume
        /// label and each further segment against a folder one level deeper under the drive root ('*' and '?'
        /// allowed, case-insensitive). On a match sourcePath is the deepest matched folder, or the drive letter
        /// for a label-only entry.
        /// </summary>
        public static bool PathMatchesSearchPattern(string driveLetter, string volumeLabel, string searchPattern, ref string sourcePath)
        {
            if (string.IsNullOrEmpty(searchPattern) || volumeLabel == null)
                return false;

            foreach (var entry in searchPattern.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var segments = entry.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0 || !WildcardMatches(segments[0], volumeLabel))
                    continue;

                string matchedPath = driveLetter;
                for (int i = 1; i < segments.Length && matchedPath != null; i++)
                {
                    matchedPath = Directory.Exists(matchedPath)
                        ? Directory.GetDirectories(matchedPath).OrderBy(d => d).FirstOrDefault(d => WildcardMatches(segments[i], Path.GetFileName(d)))
                        : null;
                }

                if (matchedPath != null)
                {
                    sourcePath = matchedPath;
                    return true;
                }
            }

            return false;
        }

        private static bool WildcardMatches(string pattern, string text)
        {
            var regex = "^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase);
        }
    }
}
