/*
 * Reads the command line, builds an Updater for the folder this program runs from, using the
 * server address from the app settings and the key in TrustedKey.Xml, and runs a Launcher window
 * with the parsed values. Play starts the installed executable from its own folder, or throws when
 * Executable finds none.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Deathlink.Update
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool autoUpdate = false;
            int waitPid = 0;
            string seed = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--update") autoUpdate = true;
                else if (args[i] == "--wait" && i + 1 < args.Length) waitPid = int.Parse(args[++i]);
                else seed = args[i];
            }
            Updater updater = new Updater(AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationManager.AppSettings["server"], TrustedKey.Xml);
            Application.EnableVisualStyles();
            Application.Run(new Launcher(updater, seed, autoUpdate, waitPid));
        }

        public static void Play(Updater updater)
        {
            string executable = updater.Executable();
            if (executable == null)
                throw new FileNotFoundException("Игра не установлена. Обновите её или укажите папку уже скачанной игры.");
            // The working directory is set to the executable's folder, so it does not inherit this
            // program's.
            Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = Path.GetDirectoryName(executable) });
        }
    }
}
