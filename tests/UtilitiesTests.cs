/*
 * Runs the file-system and file-name helpers against real folders inside a TempFolder, which each
 * test's using block deletes afterwards. Covered are matching a volume label and folder path
 * against a semicolon-separated search pattern, picking a free numbered file name, and separating
 * entries whose names Windows rejects.
 */
using System.IO;
using Utilities.FileSystem;
using Utilities.Formatting;
using Xunit;

namespace Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void SearchPatternMatchesLabelThenFoldersOneLevelDeeper()
        {
            using (var root = new TempFolder())
            {
                // The folder layout gives the DCIM and CANON\CLIPS\REEL* entries something to
                // match.
                Directory.CreateDirectory(Path.Combine(root.Path, "CANON", "CLIPS", "REEL_002"));
                Directory.CreateDirectory(Path.Combine(root.Path, "DCIM"));
                string sourcePath = null;

                // "card_1" fails X but matches C*_? without regard to case. A pattern entry made
                // only of a label resolves to the root itself.
                Assert.True(FileFolderHelper.PathMatchesSearchPattern(root.Path, "card_1", "X;C*_?", ref sourcePath));
                Assert.Equal(root.Path, sourcePath);

                // The first segment of an entry is matched against the label, and the remaining
                // segments are resolved as folders under the root.
                Assert.True(FileFolderHelper.PathMatchesSearchPattern(root.Path, "untitled", @"UNTITLED\DCIM", ref sourcePath));
                Assert.Equal(Path.Combine(root.Path, "DCIM"), sourcePath);

                // Entries are tried in order. The second entry matches, with folder names compared
                // regardless of case and the final segment wildcarded down to REEL_002.
                Assert.True(FileFolderHelper.PathMatchesSearchPattern(root.Path, "EOS", @"UNTITLED\DCIM;EOS\canon\CLIPS\REEL*", ref sourcePath));
                Assert.Equal(Path.Combine(root.Path, "CANON", "CLIPS", "REEL_002"), sourcePath);

                // When nothing matches, the method returns false and leaves sourcePath exactly as
                // it was.
                sourcePath = "unchanged";
                Assert.False(FileFolderHelper.PathMatchesSearchPattern(root.Path, "EOS", @"EOS\CANON\NOCLIPS", ref sourcePath));
                Assert.False(FileFolderHelper.PathMatchesSearchPattern(root.Path, "EOS", "A*_*;B*_*", ref sourcePath));
                Assert.Equal("unchanged", sourcePath);
            }
        }

        [Fact]
        public void EnsureValidFileNameNumbersTakenNames()
        {
            using (var root = new TempFolder())
            {
                var first = FilenameFormatting.EnsureValidFileName(root.Path, "log.txt");
                Assert.Equal(Path.Combine(root.Path, "log.txt"), first);
                File.WriteAllText(first, "");
                // With log.txt and log (2).txt both taken, numbering skips to the first free
                // suffix, giving log (3).txt.
                File.WriteAllText(Path.Combine(root.Path, "log (2).txt"), "");
                Assert.Equal(Path.Combine(root.Path, "log (3).txt"), FilenameFormatting.EnsureValidFileName(root.Path, "log.txt"));
            }
        }

        [Fact]
        public void InvalidWindowsNamesAreSetApart()
        {
            using (var root = new TempFolder())
            {
                File.WriteAllText(Path.Combine(root.Path, "good.txt"), "");
                File.WriteAllText(Path.Combine(root.Path, "bad?.txt"), "");
                Directory.CreateDirectory(Path.Combine(root.Path, "sub"));
                Directory.CreateDirectory(Path.Combine(root.Path, "sub|bad"));
                string[] invalid = null;

                // Valid entries are returned, and entries with invalid names come back through the
                // ref array.
                Assert.Equal(new[] { Path.Combine(root.Path, "good.txt") }, FileFolderHelper.GetFilesFromDirectory(root.Path, ref invalid, null));
                Assert.Equal(new[] { Path.Combine(root.Path, "bad?.txt") }, invalid);
                // The same array is reused, and the directory call replaces its contents with only
                // the invalid directory name.
                Assert.Equal(new[] { Path.Combine(root.Path, "sub") }, FileFolderHelper.GetDirectoriesFromDirectory(root.Path, ref invalid));
                Assert.Equal(new[] { Path.Combine(root.Path, "sub|bad") }, invalid);
            }
        }
    }
}
