// Stand-in for Microsoft's .NET Framework 4.8 installer (ndp48-web.exe), built with mcs.
// It prints its arguments, writes Release = 528040 under the key that Program.cs reads and exits 0.
// Where NDP48_EXIT_CODE is set, it writes nothing and exits with that code, as a failed install.
using System;
using Microsoft.Win32;

internal static class 安装器
{
    private static int Main(string[] args)
    {
        Console.WriteLine("ndp48-web.exe " + string.Join(" ", args));
        string exitCode = Environment.GetEnvironmentVariable("NDP48_EXIT_CODE");
        if (!string.IsNullOrEmpty(exitCode))
        {
            return int.Parse(exitCode);
        }

        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
        {
            key.SetValue("Release", 528040, RegistryValueKind.DWord);
        }

        return 0;
    }
}
