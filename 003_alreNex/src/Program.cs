/*
 * Enables visual styles, then runs the message loop on a DesForm built from the command-line
 * arguments.
 */
using System;
using System.Windows.Forms;

namespace alreNex
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {   
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            Application.Run(new DesForm(args));
        }
    }
}
