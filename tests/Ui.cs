using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NortaLix.Tests
{
    // Drives a real window as a user would: finds its controls, pumps its messages and answers
    // its modal dialogs.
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

        // Answers the modal dialogs that the window opens: a file dialog picks the file, a
        // message box is closed. Returns the message boxes' texts.
        public static List<string> AnswerDialogs(Form window, string file)
        {
            var messages = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != window).ToArray())
                {
                    var open = All(dialog).OfType<Button>().FirstOrDefault(b => b.Text == "Open");
                    if (open != null)
                    {
                        // The program's folder is opened first: Mono's dialog starts in the folder that it
                        // last stood in, kept in the user's ~/.mono, and while that folder is missing it
                        // refuses every file with a message box that this tick, not yet returned, would
                        // never close.
                        var name = All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                        name.Text = AppDomain.CurrentDomain.BaseDirectory;
                        open.PerformClick();
                        name.Text = file;
                        open.PerformClick();
                        continue;
                    }
                    // Mono's message box keeps its text in this field.
                    messages.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
                    dialog.Close();
                }
            };
            timer.Start();
            window.Disposed += (s, e) => timer.Dispose();
            return messages;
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
