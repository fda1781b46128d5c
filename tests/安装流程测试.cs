/*
 * Runs a copy of the program under mono in a fresh temp directory, with no display, a private
 * registry and a private temp folder, and checks what it reports about the .NET Framework 4.8
 * installer. 新建目录 lays out that directory, with the installer beside the exe if asked. 运行程序 starts
 * the program there and returns its exit code and both output streams.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace 收钱快报.Tests
{
    public class 安装流程测试
    {
        /// <summary>
        /// Goes four levels up from the test output directory to the stubs folder, so the tests
        /// depend on that layout.
        /// </summary>
        private static readonly string 存根目录 = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        private static string 新建目录(bool 放入安装器)
        {
            // A GUID name gives each call its own registry and temp folders.
            string 目录 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(目录, "注册表"));
            Directory.CreateDirectory(Path.Combine(目录, "临时"));
            File.Copy(typeof(启动).Assembly.Location, Path.Combine(目录, "收钱快报.exe"));
            if (放入安装器)
            {
                File.Copy(Path.Combine(存根目录, "ndp48", "ndp48-web.exe"), Path.Combine(目录, "ndp48-web.exe"));
            }

            return 目录;
        }

        private static (int 退出码, string 输出, string 错误输出) 运行程序(string 目录, string 安装器退出码 = null)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "收钱快报.exe");
            startInfo.WorkingDirectory = 目录;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Without DISPLAY, WinForms startup fails, which the first test expects as the XplatUI
            // type initializer exception.
            startInfo.EnvironmentVariables.Remove("DISPLAY");
            startInfo.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(存根目录, "user32");
            // Registry writes land here, including the Release value the installer writes. A
            // second run in the same directory therefore sees them.
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(目录, "注册表");
            startInfo.EnvironmentVariables["TMPDIR"] = Path.Combine(目录, "临时");
            // Both proxies point at a local port, so a download attempt fails with ConnectFailure.
            startInfo.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:9";
            startInfo.EnvironmentVariables["https_proxy"] = "http://127.0.0.1:9";
            // A null or empty value lets the installer succeed. Any other value becomes its exit
            // code.
            startInfo.EnvironmentVariables["NDP48_EXIT_CODE"] = 安装器退出码;
            using (Process process = Process.Start(startInfo))
            {
                // Stdout is read asynchronously while stderr is read to the end, so neither pipe
                // can fill up and stall the child.
                var 输出 = process.StandardOutput.ReadToEndAsync();
                string 错误输出 = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, 输出.Result, 错误输出);
            }
        }

        [Fact]
        public void 安装器在程序旁时提示并安装_之后启动错误照常抛出()
        {
            string 目录 = 新建目录(true);
            var 结果 = 运行程序(目录);

            int 启动出错 = 结果.错误输出.IndexOf("软件启动出错");
            int 缺少 = 结果.错误输出.IndexOf("当前电脑缺少 .NET Framework 4.8");
            // The startup error header must come before the missing-framework notice. The error
            // output is shown if the check fails.
            Assert.True(启动出错 >= 0 && 缺少 > 启动出错, 结果.错误输出);
            Assert.Contains("错误信息：The type initializer for 'System.Windows.Forms.XplatUI' threw an exception.", 结果.错误输出);
            Assert.Contains("ndp48-web.exe /passive /norestart", 结果.输出);

            // The second run must not print the message prefixed 收钱快报: and must end with the raw
            // TypeInitializationException and a nonzero exit code.
            var 再次 = 运行程序(目录);
            Assert.NotEqual(0, 再次.退出码);
            Assert.Contains("System.TypeInitializationException", 再次.错误输出);
            Assert.DoesNotContain("收钱快报: ", 再次.错误输出);
        }

        [Fact]
        public void 没有安装器且下载失败时提示并说明无法打开下载页面()
        {
            string 目录 = 新建目录(false);
            var 结果 = 运行程序(目录);

            int 下载失败 = 结果.错误输出.IndexOf("下载 .NET Framework 4.8 安装器失败：\r\nError: ConnectFailure");
            int 无法打开 = 结果.错误输出.IndexOf("无法自动打开 .NET Framework 4.8 下载页面");
            Assert.True(下载失败 >= 0 && 无法打开 > 下载失败, 结果.错误输出);
            Assert.False(File.Exists(Path.Combine(目录, "临时", "收钱快报", "ndp48-web.exe")));
        }

        [Fact]
        public void 安装失败时提示安装程序退出码()
        {
            // The installer receives exit code 5 through the environment, and that code must
            // appear in the message.
            var 结果 = 运行程序(新建目录(true), "5");

            Assert.Contains(".NET Framework 4.8 安装尚未完成，请安装成功后重新启动软件。\r\n\r\n安装程序退出码：5", 结果.错误输出);
        }
    }
}
