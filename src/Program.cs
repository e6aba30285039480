using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Eltanex.AppKit
{
    /// <summary>
    /// Whether the captions are English. The start sets it from the user interface culture.
    /// </summary>
    internal static class LanguageState
    {
        public static bool English;
    }

    internal static class Program
    {
        /// <summary>
        /// "--selftest DIR" runs the core check and, on Windows, the folder dialog check in DIR;
        /// a failed check ends with exit code 1. Without it the main window runs.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            if (args.Length == 2 && args[0] == "--selftest")
            {
                try
                {
                    Prepare(Path.Combine(args[1], "presets.json"));
                    ProjectCore.Tests(args[1]);
                    if (windows) ExplorerFolderPicker.Test(args[1]);
                    return 0;
                }
                catch (Exception error) { Console.Error.WriteLine(error); return 1; }
            }
            // Under Mono ntdll.dll is missing, so the dark native dialogs are Windows only.
            if (windows) NativeDialogTheme.EnableDark();
            Application.EnableVisualStyles();
            LanguageState.English = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "de";
            try { Prepare(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Projektordner", "presets.json")); }
            catch (Exception error) { MessageBox.Show(error.Message, "Projektordner"); return 1; }
            Application.Run(new MainForm());
            return 0;
        }

        /// <summary>
        /// Sets the shipped default presets and the preset file, then loads the presets. Throws on
        /// a broken preset file.
        /// </summary>
        internal static void Prepare(string presetFile)
        {
            using (var reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("presets.json")))
                ProjectCore.Defaults = reader.ReadToEnd();
            ProjectCore.PresetFile = presetFile;
            ProjectCore.Load();
        }
    }
}
