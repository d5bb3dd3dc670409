// Stand-in for the host program's control manager: shows a plug-in window in a window of its own
// while its IsWindowVisible is true, and hides it otherwise.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.NAVIS.Commons.TrueScreenManagement;

namespace WELNEVEL.Host
{
    [Export(typeof(IControlManager))]
    public class ControlManager : IControlManager
    {
        private readonly Dictionary<IPluginWindow, Window> _windows = new Dictionary<IPluginWindow, Window>();

        /// <summary>
        /// The stand-in always shows the window floating, whatever floating says.
        /// </summary>
        public void ChangeWindowVisibility(IPluginWindow window, bool floating)
        {
            Window host;
            if (!_windows.TryGetValue(window, out host))
            {
                host = new Window { Title = window.Title, Content = window, Width = 800, Height = 400 };
                host.Closing += (sender, e) =>
                {
                    // Closing the window hides it, so it can be shown again.
                    e.Cancel = true;
                    window.IsWindowVisible = false;
                    host.Hide();
                };
                _windows.Add(window, host);
            }

            if (window.IsWindowVisible)
                host.Show();
            else
                host.Hide();
        }
    }
}
