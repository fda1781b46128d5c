/*
 * Starts a Windows Forms message loop on one blank form titled 收钱快报, and loads a missing assembly
 * from a DLL embedded in the running assembly's resources.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace 收钱快报
{
    internal static class 启动
    {
        internal static void 运行(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks the calling thread until that form is closed.
            Application.Run(new Form { Text = "收钱快报" });
        }

        internal static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string resourceName = new AssemblyName(args.Name).Name + ".dll";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                return Assembly.Load(bytes);
            }
        }
    }
}
