/*
 * Enables visual styles and the default text rendering, then runs the sounder test form until that
 * form closes.
 */
using System;
using System.Windows.Forms;

namespace Torrimex.Navsuite.SounderSubscription
{
    internal static class Program
    {
        /// <summary>The main entry point for the application.</summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TestSonarForm());
        }
    }
}
