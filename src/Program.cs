using System;
using System.Windows.Forms;

namespace SaleSystemDemo
{
    internal static class Program
    {
        /// <summary>
        /// Opens the main window; "--snapshot PAGE FILE" instead saves that page as a PNG and exits
        /// with 0, or with 1 after writing the failure to stderr.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 3 && string.Equals(args[0], "--snapshot", StringComparison.Ordinal))
            {
                using (MainForm form = new MainForm())
                {
                    string failure;
                    if (form.SaveUiSnapshot(args[1], args[2], out failure))
                    {
                        return 0;
                    }

                    Console.Error.WriteLine(failure);
                    return 1;
                }
            }

            Application.Run(new MainForm());
            return 0;
        }
    }
}
