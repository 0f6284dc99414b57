namespace csharp_mud
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// The program entrance.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// This function will start the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any form is created, or WinForms throws InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the main form closes.
            Application.Run(new Form1());
        }
    }
}
