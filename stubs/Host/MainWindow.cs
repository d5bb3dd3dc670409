// Stand-in for the host program's main window: a tool bar for the menu controls and the host's
// buttons, the map view, a status bar for the footer controls and the busy indicator with its
// Cancel button. The busy properties are set from worker threads and reach the UI through the
// dispatcher.
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using WELNEVEL.NAVIS.Commons;

namespace WELNEVEL.Host
{
    [Export("cz.welnevel.navis.MainWindowContract", typeof(Window))]
    public class MainWindow : Window, IMainWindow
    {
        private readonly ProgressBar _progressBar = new ProgressBar { Width = 150, Visibility = Visibility.Collapsed };
        private readonly Button _cancelButton = new Button { Content = "Cancel", Visibility = Visibility.Collapsed };
        private volatile bool _isBusy;
        private volatile bool _isBusyCancelEnabled;
        private volatile bool _isBusyCanceled;
        private double _busyProgressValue;

        [ImportingConstructor]
        public MainWindow(IMapView mapView)
        {
            Title = "Track log example host";
            Width = 1000;
            Height = 700;
            _cancelButton.Click += (sender, e) => IsBusyCanceled = true;

            var dock = new DockPanel();
            ToolBar = new WrapPanel();
            StatusBar = new WrapPanel();
            StatusBar.Children.Add(_progressBar);
            StatusBar.Children.Add(_cancelButton);
            DockPanel.SetDock(ToolBar, Dock.Top);
            DockPanel.SetDock(StatusBar, Dock.Bottom);
            dock.Children.Add(ToolBar);
            dock.Children.Add(StatusBar);
            dock.Children.Add((UIElement)mapView);
            Content = dock;
        }

        /// <summary>
        /// The menu controls and the host's buttons.
        /// </summary>
        public Panel ToolBar { get; private set; }

        /// <summary>
        /// The footer controls.
        /// </summary>
        public Panel StatusBar { get; private set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                if (value)
                    IsBusyCanceled = false;
                UpdateBusyIndicator();
            }
        }

        public bool IsBusyCancelEnabled
        {
            get { return _isBusyCancelEnabled; }
            set
            {
                _isBusyCancelEnabled = value;
                UpdateBusyIndicator();
            }
        }

        public bool IsBusyCanceled
        {
            get { return _isBusyCanceled; }
            set { _isBusyCanceled = value; }
        }

        public double BusyProgressValue
        {
            get { return _busyProgressValue; }
            set
            {
                _busyProgressValue = value;
                UpdateBusyIndicator();
            }
        }

        private void UpdateBusyIndicator()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _progressBar.Visibility = _isBusy ? Visibility.Visible : Visibility.Collapsed;
                _progressBar.Value = _busyProgressValue;
                _cancelButton.Visibility = _isBusy && _isBusyCancelEnabled ? Visibility.Visible : Visibility.Collapsed;
            }));
        }
    }
}
