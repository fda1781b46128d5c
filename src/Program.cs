/*
 * Starts the application through 启动.运行 and, when that throws on a machine whose registry shows no
 * .NET Framework 4.8, turns the crash into an install flow. That flow uses an installer beside the
 * executable, or else a cached or freshly downloaded copy in a temp subfolder. It runs the
 * installer elevated, waits for it, then rereads the registry to choose between restarting this
 * program, asking for a reboot, or reporting the exit code. If no installer can be obtained, it
 * opens the download link in the shell. All user feedback goes through the native message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace 收钱快报
{
    internal static class Program
    {
        /// <summary>
        /// Minimum Release value under the NDP v4 Full key; any value at or above it counts as
        /// installed.
        /// </summary>
        private const int DotNet48Release = 528040;
        private const string DotNet48DownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2088631";
        /// <summary>
        /// Tried in order by the download loop; the first entry is also what the browser fallback
        /// opens.
        /// </summary>
        private static readonly string[] DotNet48DownloadUrls =
        {
            DotNet48DownloadUrl,
            "https://download.microsoft.com/download/2/4/0/240729bd-0e3c-4ce1-87f1-026f9f57f39a/ndp48-web.exe"
        };
        /// <summary>
        /// Installer exit codes signalling a needed or started reboot; consulted only after the
        /// registry still lacks 4.8.
        /// </summary>
        private const int RestartRequiredExitCode = 3010;
        private const int RestartInitiatedExitCode = 1641;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string lpText, string lpCaption, uint uType);

        [STAThread]
        private static void Main(string[] args)
        {
            // Hooked before 运行 runs so that assembly loads triggered inside it reach the resolver.
            AppDomain.CurrentDomain.AssemblyResolve += 启动.CurrentDomain_AssemblyResolve;
            try
            {
                启动.运行(args);
            }
            catch (Exception ex)
            {
                // On a machine that already has 4.8 the failure is not blamed on the runtime, and
                // the bare throw rethrows it with its original stack.
                if (!已安装DotNet48())
                {
                    提示启动失败并安装DotNet48(ex);
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Returns false for a missing key, a non-int Release value, or any exception while reading
        /// the registry.
        /// </summary>
        private static bool 已安装DotNet48()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    object value = key == null ? null : key.GetValue("Release");
                    if (value is int)
                    {
                        int release = (int)value;
                        return release >= DotNet48Release;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Each protocol is OR-ed in separately so one unsupported value throwing
        /// NotSupportedException does not block the rest.
        /// </summary>
        private static void 尝试启用安全协议(params SecurityProtocolType[] 协议列表)
        {
            foreach (SecurityProtocolType 协议 in 协议列表)
            {
                try
                {
                    ServicePointManager.SecurityProtocol |= 协议;
                }
                catch (NotSupportedException)
                {
                }
            }
        }

        private static void 提示并安装DotNet48()
        {
            string installerPath = null;
            try
            {
                installerPath = 确保DotNet48安装器();
            }
            catch (Exception ex)
            {
                MessageBox(IntPtr.Zero, "下载 .NET Framework 4.8 安装器失败：\r\n" + ex.Message, "收钱快报", 0x00000010);
            }

            // Reached both after a failed download, whose error was already shown, and when the
            // file is gone, so the user still gets the browser route.
            if (string.IsNullOrEmpty(installerPath) || !File.Exists(installerPath))
            {
                打开下载页面();
                return;
            }


            string message =
                "当前电脑缺少 .NET Framework 4.8，软件将先自动安装运行环境。\r\n\r\n" +
                "如果系统无需重启，安装完成后软件会自动重新启动。";

            MessageBox(IntPtr.Zero, message, "收钱快报", 0x00000040);

            int? exitCode = null;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = installerPath;
                // Passive and no-restart switches; with shell execute the runas verb asks for
                // elevation, and a declined prompt lands in the catch below.
                startInfo.Arguments = "/passive /norestart";
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        MessageBox(IntPtr.Zero, "未能启动 .NET Framework 4.8 安装程序，请稍后重试。", "收钱快报", 0x00000010);
                        return;
                    }

                    // Blocks until the installer ends so the registry check below sees its
                    // outcome.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                MessageBox(IntPtr.Zero, "启动 .NET Framework 4.8 安装程序失败：\r\n" + ex.Message, "收钱快报", 0x00000010);
                return;
            }

            // The registry wins over the exit code, so a working install restarts the program even
            // if the installer reported a reboot code.
            if (已安装DotNet48())
            {
                重启当前程序();
                return;
            }

            if (exitCode == RestartRequiredExitCode || exitCode == RestartInitiatedExitCode)
            {
                MessageBox(IntPtr.Zero, ".NET Framework 4.8 已安装完成，但需要先重新启动电脑。\r\n\r\n请重启电脑后再打开收钱快报。", "收钱快报", 0x00000040);
                return;
            }

            string failureMessage = ".NET Framework 4.8 安装尚未完成，请安装成功后重新启动软件。";
            if (exitCode.HasValue)
            {
                failureMessage += "\r\n\r\n安装程序退出码：" + exitCode.Value;
            }

            MessageBox(IntPtr.Zero, failureMessage, "收钱快报", 0x00000010);
        }

        private static void 提示启动失败并安装DotNet48(Exception ex)
        {
            MessageBox(
                IntPtr.Zero,
                "软件启动出错，可能是当前电脑运行环境版本过低。\r\n\r\n" +
                "将尝试安装 .NET Framework 4.8 后重新启动软件。\r\n\r\n" +
                "错误信息：" + ex.Message,
                "收钱快报",
                0x00000040);
            提示并安装DotNet48();
        }

        /// <summary>
        /// Checks the names in array order inside the application base directory and returns the
        /// first existing file, or null.
        /// </summary>
        private static string 查找DotNet48安装器()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidateNames =
            {
                "ndp48-web.exe",
                "NDP48-x86-x64-AllOS-ENU.exe",
                "dotNetFx48.exe"
            };

            foreach (string name in candidateNames)
            {
                string candidatePath = Path.Combine(baseDir, name);
                if (File.Exists(candidatePath))
                {
                    return candidatePath;
                }
            }

            return null;
        }

        private static string 确保DotNet48安装器()
        {
            string installerPath = 查找DotNet48安装器();
            if (installerPath != null)
            {
                return installerPath;
            }

            // Fixed subfolder of the temp path, so a completed download is found and reused on a
            // later run.
            string downloadDir = Path.Combine(Path.GetTempPath(), "收钱快报");
            Directory.CreateDirectory(downloadDir);
            installerPath = Path.Combine(downloadDir, "ndp48-web.exe");

            // A cached file counts only above 1 MiB (1,048,576 bytes); anything smaller is
            // overwritten by a fresh download.
            if (File.Exists(installerPath) && new FileInfo(installerPath).Length > 1024 * 1024)
            {
                return installerPath;
            }

            尝试启用安全协议(
                SecurityProtocolType.Tls,
                SecurityProtocolType.Tls11,
                SecurityProtocolType.Tls12);

            // Keeps the error from the last URL tried for the rethrow; the WebException fallback
            // applies only if no URL was attempted.
            Exception lastError = null;
            foreach (string url in DotNet48DownloadUrls)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.DownloadFile(url, installerPath);
                    }
                    return installerPath;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    try
                    {
                        // Removes the partial file so the next URL writes from scratch and nothing
                        // truncated is left behind.
                        if (File.Exists(installerPath))
                        {
                            File.Delete(installerPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            throw lastError ?? new WebException("下载 .NET Framework 4.8 安装器失败。");
        }

        /// <summary>
        /// Hands the link to the shell's default handler; if that fails, only a manual-install
        /// message is shown.
        /// </summary>
        private static void 打开下载页面()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = DotNet48DownloadUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox(IntPtr.Zero, "无法自动打开 .NET Framework 4.8 下载页面，请手动安装后再启动软件。", "收钱快报", 0x00000010);
            }
        }

        /// <summary>
        /// Launches a new instance from this process's executable path and ignores any failure; the
        /// current process ends as Main returns.
        /// </summary>
        private static void 重启当前程序()
        {
            try
            {
                string exePath = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
    }
}
