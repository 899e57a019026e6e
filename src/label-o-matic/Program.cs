/*
 * Runs the main window, given the first argument's full path, or null when no argument is passed.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace LabelOMatic {
    static class Program {
        [STAThread]
        static void Main(string[] args) { Application.EnableVisualStyles(); Application.Run(new MainForm(args.Length > 0 ? Path.GetFullPath(args[0]) : null)); }
    }
}
