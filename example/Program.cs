// The start: a short example that does the host's part. It composes the plug-in with MEF, shows
// its controls and window, raises the start event and replays GPS fixes from a file.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.Host;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.NAVIS.Plugins.PassTrackPlugin;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// The names below are matched as exact strings: EventManager hands an event only to the
        /// listeners registered under the same name.
        /// </summary>
        private const string NAVIS_START = "cz.welnevel.navis:start";
        private const string GPS_POSITION = "cz.welnevel.navis.plugins.gps:position";
        private const string DB_BACKUP = "WELNEVEL.NAVIS.NavisDB.DataAccess:Backup";

        /// <summary>
        /// The fields of a line of the fixes file, in order.
        /// </summary>
        private static readonly string[] FixFields = { "longitude", "latitude", "speed", "course", "altitude" };

        /// <summary>
        /// The backup sits beside the database file with ".bak" added, so NavisDb.xml is copied to
        /// NavisDb.xml.bak, and each backup overwrites the last.
        /// </summary>
        private static string BackupFileName
        {
            get { return NavisDAO.FileName + ".bak"; }
        }

        /// <summary>
        /// WPF windows and the WinForms settings dialog both need the main thread to be
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // The variable is set only when it is unset, so a value given from outside wins. It
            // must be set before anything reads NavisDAO.FileName, which builds its path from this
            // variable on every read.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPLICATION_USERLOCAL_DIRECTORY")))
            {
                Environment.SetEnvironmentVariable("APPLICATION_USERLOCAL_DIRECTORY",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PassTrackExample"));
            }

            // Closing the main window ends Run, and with it Main.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // Parts come from the plug-in's assembly and from the host's assembly, the one that
            // holds MainWindow. The container outlives Run, so the composed parts stay alive while
            // the window is open.
            using (var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(PassTrackPlugin).Assembly), new AssemblyCatalog(typeof(MainWindow).Assembly)))
            using (var container = new CompositionContainer(catalog))
            {
                var mainWindow = (MainWindow)container.GetExportedValue<Window>("cz.welnevel.navis.MainWindowContract");

                // The menu controls exist before the plug-in, which wires their commands.
                foreach (MenuControl menuControl in container.GetExportedValues<MenuControl>())
                {
                    // Footer controls go to the status bar, and every other menu type goes to the
                    // toolbar.
                    Panel panel = menuControl.Registration.MenuType == MenuControlType.Footer ? mainWindow.StatusBar : mainWindow.ToolBar;
                    panel.Children.Add(menuControl.Control);
                }
                // The plug-in is composed only after its menu controls are placed. The returned
                // value is not kept here, because the container holds the part.
                container.GetExportedValue<PassTrackPlugin>();

                var events = container.GetExportedValue<IEventManager>();
                var properties = container.GetExportedValue<PassTrackPluginProperties>();
                AddButton(mainWindow, "Settings", () => ShowSettings(properties));
                AddButton(mainWindow, "Back up", () => Backup(events));
                AddButton(mainWindow, "Restore", () => Restore(events));

                // The start event comes after composition and ahead of any fixes, with no sender.
                events.RaiseEvent(null, new PluginEvent(NAVIS_START));
                // The first argument, if given, is the path of a fixes file.
                if (args.Length > 0)
                    ReplayFixes(events, args[0]);

                // Run pumps the dispatcher, so the replay timer started above fires its first tick
                // only from here on.
                app.Run(mainWindow);
            }
        }

        private static void AddButton(MainWindow mainWindow, string caption, Action click)
        {
            var button = new Button { Content = caption, Margin = new Thickness(4) };
            button.Click += (sender, e) => click();
            mainWindow.ToolBar.Children.Add(button);
        }

        /// <summary>
        /// Stands in for the GPS device: each line "longitude,latitude[,speed in knots,course in
        /// degrees,altitude in metres]" becomes one position event a second.
        /// </summary>
        private static void ReplayFixes(IEventManager events, string fileName)
        {
            // The whole file is read at once, and blank or whitespace-only lines are dropped. A
            // missing file throws before the window is shown.
            var fixes = new Queue<string>(File.ReadAllLines(fileName).Where(line => line.Trim().Length > 0));
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (sender, e) =>
            {
                // Once the queue is empty the timer stops, so each line is sent exactly once.
                if (fixes.Count == 0)
                {
                    timer.Stop();
                    return;
                }

                // The line "14.5,50.1,5" gives longitude 14.5, latitude 50.1 and speed 5, with no
                // course or altitude. Any fields past the fifth are ignored by the loop bound.
                string[] values = fixes.Dequeue().Split(',');
                var fix = new PluginEvent(GPS_POSITION);
                fix.Data["fix"] = true;
                // The fix time is the wall clock at replay; the file carries no time.
                fix.Data["gpstime"] = DateTime.UtcNow;
                for (int i = 0; i < values.Length && i < FixFields.Length; i++)
                {
                    // The invariant culture makes the dot the decimal separator whatever the
                    // machine's locale.
                    fix.Data[FixFields[i]] = double.Parse(values[i], CultureInfo.InvariantCulture);
                }
                events.RaiseEvent(null, fix);
            };
            timer.Start();
        }

        private static void ShowSettings(PassTrackPluginProperties properties)
        {
            using (var form = new System.Windows.Forms.Form { Text = "Settings", Width = 450, Height = 500 })
            {
                // The grid edits the properties object itself, so changes apply as they are typed.
                form.Controls.Add(new System.Windows.Forms.PropertyGrid { SelectedObject = properties, Dock = System.Windows.Forms.DockStyle.Fill });
                form.ShowDialog();
            }
            // NotifyUpdated runs every time the dialog closes, however it was closed.
            properties.NotifyUpdated();
        }

        private static void Backup(IEventManager events)
        {
            // Listeners see beforeExport before the copy and afterExport after it. If the copy
            // throws, afterExport is never raised.
            RaiseBackupEvent(events, "beforeExport");
            File.Copy(NavisDAO.FileName, BackupFileName, true);
            RaiseBackupEvent(events, "afterExport");
        }

        private static void Restore(IEventManager events)
        {
            // Without a backup the user only gets a message, and no import events are raised.
            if (!File.Exists(BackupFileName))
            {
                MessageBox.Show("There is no backup to restore.");
                return;
            }

            RaiseBackupEvent(events, "beforeImport");
            // The copy overwrites the database file, then Reload makes the shared context read it,
            // all before afterImport tells listeners the import is done.
            File.Copy(BackupFileName, NavisDAO.FileName, true);
            NavisDAO.Reload();
            RaiseBackupEvent(events, "afterImport");
        }

        private static void RaiseBackupEvent(IEventManager events, string action)
        {
            var backup = new PluginEvent(DB_BACKUP);
            backup.Data["action"] = action;
            events.RaiseEvent(null, backup);
        }
    }
}
