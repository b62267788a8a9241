/*
 * Detects the operating system and CPU, and starts elevated processes. Windows variants map
 * directly. PlatformID.Unix covers both Linux and macOS, so the libc uname call separates them.
 * IsAppleSilicon builds on the platform check by running the uname tool and looking for arm64 in
 * its output.
 */
using CliWrap.Buffered;
using System.Threading.Tasks;

namespace ApplicationUpdater.Shared.Helpers
{
    public static partial class PlatformHelper
    {
        [System.Runtime.InteropServices.DllImport("libc")] static extern int uname(System.IntPtr buffer);

        /// <summary>
        /// A Mac reports PlatformID.Unix on .NET, as Linux does; uname's system name tells them apart.
        /// </summary>
        static bool IsMac(System.PlatformID id)
        {
            // struct utsname is well under 8 KiB on any Unix (1280 bytes on a Mac); the system name comes first.
            System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(8192);
            try
            {
                // Because of short-circuiting, uname is only called for Unix ids, and a non-zero
                // return counts as not a Mac.
                return id == System.PlatformID.Unix && uname(buffer) == 0
                    && System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buffer) == "Darwin";
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }

        public static Platforms GetCurrentPlatform()
        {
            System.PlatformID id = System.Environment.OSVersion.Platform;
            switch (id)
            {
                case System.PlatformID.Win32S:
                case System.PlatformID.Win32Windows:
                case System.PlatformID.Win32NT:
                case System.PlatformID.WinCE:
                    return Platforms.Windows;
                case System.PlatformID.Unix:
                    if (IsMac(id))
                        return Platforms.Mac;
                    else
                        return Platforms.Linux;
                case System.PlatformID.MacOSX:
                    return Platforms.Mac;
                default:
                    // Any other id, such as Xbox, is rejected with an exception rather than
                    // guessed.
                    throw new System.Exception("Operating System not supported:" + id);
            }
        }

        public static void RunAsAdmin(string filePath, string[] args,string workingDirectory = null)
        {
            // The using only releases the Process object; the started program keeps running and is
            // not waited for.
            using var proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = filePath;
            proc.StartInfo.UseShellExecute = true;
            // With UseShellExecute, the runas verb asks Windows to start the program elevated.
            proc.StartInfo.Verb = "runas";
            if (args != null)
            {
                foreach (var arg in args)
                {
                    proc.StartInfo.ArgumentList.Add(arg);
                }
            }

            if (!string.IsNullOrWhiteSpace(workingDirectory))
                proc.StartInfo.WorkingDirectory = workingDirectory;

            proc.Start();
        }

        public static async Task<bool> IsAppleSilicon()
        {
            if (GetCurrentPlatform() == Platforms.Mac)
            {
                try
                {
                    // Try new way
                    var result = await CliWrap.Cli.Wrap("uname")
                        .WithArguments("-v")
                        .ExecuteBufferedAsync();

                    // Any kernel version text containing arm64, in any case, counts as Apple
                    // silicon. A missing tool or any other failure returns false.
                    return result.StandardOutput.ToLowerInvariant().Contains("arm64");
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }
    }
}
