/*
 * Checks that 运行 opens a window titled 收钱快报 by running it on its own STA thread and closing the
 * first open form once the message loop goes idle.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace 收钱快报.Tests
{
    public class 启动测试
    {
        [Fact]
        public void 运行打开主窗口收钱快报()
        {
            string 窗口标题 = null;
            Thread thread = new Thread(() =>
            {
                Application.Idle += (sender, e) =>
                {
                    // Idle fires repeatedly, so the null check makes only the first pass record
                    // the title and close the form.
                    if (Application.OpenForms.Count > 0 && 窗口标题 == null)
                    {
                        窗口标题 = Application.OpenForms[0].Text;
                        Application.OpenForms[0].Close();
                    }
                };
                启动.运行(new string[0]);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
            Assert.Equal("收钱快报", 窗口标题);
        }
    }
}
