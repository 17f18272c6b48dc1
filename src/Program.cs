/*
 * Entry point that turns on visual styles and runs the file association dialog as the
 * application's only form.
 */
using System;
using System.Windows.Forms;

namespace FileAssociation
{
    /// <summary>
    /// アプリケーションのメイン エントリ ポイントです。
    /// </summary>
    static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();

            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new FormFileAssociation());
        }
    }
}
