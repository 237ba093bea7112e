using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NortaLix.Tests
{
    // Drives a real window as a user would: finds its controls and pumps its messages.
    static class Ui
    {
        // Shows the window that the program opens for these arguments.
        public static Form Open(params string[] args)
        {
            var window = Program.Open(args);
            window.Show();
            return window;
        }

        public static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public static T Find<T>(Control parent, string text) where T : Control
        {
            return All(parent).OfType<T>().First(c => c.Text.StartsWith(text));
        }

        // Every text the control shows, in order.
        public static List<string> Record(Control control)
        {
            var shown = new List<string>();
            control.TextChanged += (s, e) => shown.Add(control.Text);
            return shown;
        }

        public static void WaitFor(Func<bool> done, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static int Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
