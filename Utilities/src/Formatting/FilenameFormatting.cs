using System.IO;

namespace Utilities.Formatting
{
    public static class FilenameFormatting
    {
        public static string EnsureTwoDigits(int number)
        {
            return number.ToString("00");
        }

        /// <summary>
        /// The full path of fileName in folder; while that is taken, " (2)", " (3)"… goes before the extension.
        /// </summary>
        public static string EnsureValidFileName(string folder, string fileName)
        {
            var path = Path.Combine(folder, fileName);
            var name = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            for (int number = 2; FileSystem.FileFolderHelper.FileOrFolderExists(path); number++)
            {
                path = Path.Combine(folder, string.Format("{0} ({1}){2}", name, number, extension));
            }

            return path;
        }
    }
}
