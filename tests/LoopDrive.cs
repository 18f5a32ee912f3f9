/*
 * Creates an 8 MB file, formats it with mkfs.ext2, and loop-mounts it at a folder of the same name
 * so the caller can fill the new drive. Unmount and Dispose share the mounted flag, so calling
 * either more than once runs umount only once.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// A small ext2 image, loop-mounted at a folder, so that it shows up as a drive (needs root).
    /// </summary>
    public class LoopDrive : IDisposable
    {
        private readonly string m_Image;
        private bool m_Mounted;

        public LoopDrive(string folder, string name, Action<string> prepare = null)
        {
            m_Image = Path.Combine(folder, name + ".img");
            MountPoint = Path.Combine(folder, name);
            using (var image = File.Create(m_Image))
                image.SetLength(8 * 1024 * 1024);
            // -F formats a regular file without asking for confirmation, and -q keeps the output
            // quiet.
            Run("mkfs.ext2", $"-q -F \"{m_Image}\"");
            Directory.CreateDirectory(MountPoint);
            Run("mount", $"-o loop \"{m_Image}\" \"{MountPoint}\"");
            m_Mounted = true;
            // prepare runs after mounting, so its files land on the new file system rather than in
            // the empty mount folder.
            prepare?.Invoke(MountPoint);
        }

        public string MountPoint { get; private set; }

        public void Unmount()
        {
            if (m_Mounted)
                Run("umount", $"\"{MountPoint}\"");
            m_Mounted = false;
        }

        public void Dispose() => Unmount();

        private static void Run(string command, string arguments)
        {
            // Any non-zero exit code throws with the full command line, so a failed format or
            // mount stops the constructor.
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{command} {arguments} exited with {process.ExitCode}");
            }
        }
    }
}
