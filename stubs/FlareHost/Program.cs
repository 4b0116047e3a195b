// Stands in for MadCap Flare: starts with the topic files on its command line, loads the
// Zaldalia plug-in as Flare does and stops it when the main window closes.
using System;
using System.Windows.Forms;
using Zaldalia.Flare;

namespace FlareHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] topicFiles)
        {
            Application.EnableVisualStyles();
            var window = new MainWindow(new Editor(), topicFiles);
            var plugin = new CyraRen();
            plugin.Initialize(window);
            plugin.Execute();
            Application.Run(window);
            plugin.Stop();
        }
    }
}
