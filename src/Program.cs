using System;
using System.Windows.Forms;

namespace NortaLix
{
    public static class Program
    {
        // "conv" opens the converter; otherwise each argument is one line of the checker's drive list.
        public static Form Open(string[] args)
        {
            if (args.Length == 1 && args[0] == "conv")
                return new conv();
            return new check(string.Join(Environment.NewLine, args));
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(Open(args));
        }
    }
}
