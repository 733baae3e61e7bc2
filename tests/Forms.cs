using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The programs' windows share one display and one message loop, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Reaches the programs' private members and answers their message boxes, so a test can drive a
    /// window as a user does.
    /// </summary>
    static class Forms
    {
        const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, ANY).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, ANY).Invoke(o, args);
        }

        /// <summary>
        /// Runs act and gives every message box it shows the answer; returns the boxes' texts.
        /// </summary>
        public static List<string> Answering(DialogResult answer, Action act)
        {
            var texts = new List<string>();
            using (var timer = new Timer())
            {
                timer.Interval = 50;
                timer.Tick += delegate
                {
                    foreach (Form f in new ArrayList(Application.OpenForms))
                    {
                        FieldInfo text = f.GetType().GetField("msgbox_text", ANY);
                        if (text == null || f.DialogResult != DialogResult.None) continue;
                        texts.Add((string)text.GetValue(f));
                        f.DialogResult = answer;
                    }
                };
                timer.Start();
                act();
            }
            return texts;
        }

        /// <summary>
        /// Runs exe under Mono with HOME at home, as a user starts it, and returns its exit code.
        /// </summary>
        public static int Run(string exe, string home, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = home;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// A new HOME with the folders a desktop session has.
        /// </summary>
        public static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (string d in new[] { ".config", ".local/share", "Desktop" })
                Directory.CreateDirectory(Path.Combine(home, d));
            return home;
        }
    }
}
