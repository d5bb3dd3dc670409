/*
 * Manages GPS track logs as a WPF plugin panel: it records incoming GPS fixes into the current
 * track, shows tracks on the map, imports and exports them, and shows a map tooltip for the
 * nearest track point. Track data and recording state are held by a PassTrackModel, and map layers
 * and shape files are handled by a MapVisualizer. The host sets Dao (which creates the model),
 * MapView and MainWindow, then calls Init. Init attaches the visualizer and starts two dispatcher
 * timers: one refreshes the tooltip, the other ends recording after a period with no GPS points.
 * GPS fixes may arrive off the UI thread, so starting, ending and adding points are serialised on
 * a shared static lock. Imports run on BackgroundWorkers, each with its own NavisDAO, and the
 * window saves and refreshes when a worker completes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Data;
using WELNEVEL.SystemEx;
using WELNEVEL.SystemEx.Localization;
using System.Windows.Media.Imaging;
using WELNEVEL.SystemEx.IO;
using ThinkGeo.MapSuite.Core;
using System.Windows.Controls;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.NAVIS.Commons;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Windows.Threading;
using System.Text;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using WELNEVEL.SystemEx.WPF;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.Framework.Rawe.Core;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    [Export]
    public partial class TrackManagerWindow : UserControl, IPluginWindow, INotifyPropertyChanged, IDisposable, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Raised through the Raise extension with a property expression, so listeners receive the
        /// property's name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Icon_Image
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every command field starts null and is created on first read of its matching public
        /// ICommand property, so each property returns the same instance from then on.
        /// </summary>
        private ICommand _activateTrackRecordingCommand;
        private ICommand _deleteTrackCommand;
        private ICommand _zoomToTrackCommand;
        private ICommand _exportTrackCommand;
        private ICommand _importTracksCommand;
        private ICommand _exportAllTracksCommand;
        private ICommand _convertTrackCommand;
        private ICommand _setTrackVisibleCommand;
        private ICommand _setTrackFilterCommand;
        private ICommand _toggleTrackVisibilityCommand;
        private ICommand _startNewTrackCommand;
        private ICommand _setTrackLogLayerVisibilityCommand;
        private ICommand _showDetailsCommand;
        private ICommand _removeZeroLogsCommand;

        /// <summary>
        /// Changed only through IsTrackRecording. While it is false, SetGpsCurrentPosition drops
        /// every incoming fix.
        /// </summary>
        private bool _isTrackRecording = false;
        private string _trackRecordingTooltip;

        /// <summary>
        /// Ends recording after TrackRecordingStopAfter minutes without a GPS point. Its Interval
        /// is set in SetTimers. SetGpsCurrentPosition stops it while a fix is being processed and
        /// restarts it afterwards.
        /// </summary>
        private DispatcherTimer _checkTrackActivateDispatcherTimer;

        /// <summary>
        /// The field is static, so every instance of this window shares this lock. It serialises
        /// position updates, track start and track end between the GPS caller's thread and the UI
        /// thread.
        /// </summary>
        private static readonly object _lockObjectRec = new object();

        #region Dependent Properties

        /// <summary>
        /// Inherits lets child elements pick up the title. The value is bound to a localised string
        /// in OnImportsSatisfied.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(TrackManagerWindow),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(BitmapSource), typeof(TrackManagerWindow),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        #endregion Dependent Properties

        /// <summary>
        /// Setting DataContext to the control itself lets the XAML bind directly to the commands
        /// and properties declared here. PassTrackIsInitialized stays false until Init completes.
        /// </summary>
        public TrackManagerWindow()
        {
            InitializeComponent();

            this.DataContext = this;

            PassTrackIsInitialized = false;
        }

        public String Description
        {
            get { return "Track log management window"; }
        }

        public String Title
        {
            get { return (String)GetValue(TitleProperty); }
            // The setter raises PropertyChanged as well as setting the dependency property, so
            // bindings on either mechanism are notified.
            private set { SetValue(TitleProperty, value); PropertyChanged.Raise(() => Title); }
        }

        public BitmapSource Icon
        {
            get { return (BitmapSource)GetValue(IconProperty); }
            private set { SetValue(IconProperty, value); PropertyChanged.Raise(() => Icon); }
        }

        internal event EventHandler OnAutoPanModeTurnOff;
        internal event NewRouteEventArgsHandler OnNewRoute;

        public bool CanUserClose
        {
            get { return true; }
        }

        public bool CanFloat
        {
            get { return true; }
        }

        /// <summary>
        /// Only stores and notifies. No code shown here reads it to show or hide anything.
        /// </summary>
        private bool _isWindowVisible;
        public bool IsWindowVisible
        {
            get { return _isWindowVisible; }
            set
            {
                _isWindowVisible = value; PropertyChanged.Raise(() => IsWindowVisible);
            }
        }

        #region IPartImportsSatisfiedNotification Members

        /// <summary>
        /// MEF calls this after the part's imports are set. Title is bound to the Value of a
        /// translation entry keyed "title", so it follows that object's updates, for example on a
        /// language change.
        /// </summary>
        public void OnImportsSatisfied()
        {
            this.SetBinding(TrackManagerWindow.TitleProperty, new System.Windows.Data.Binding("Value") { Source = new WELNEVEL.SystemEx.Localization.XamlMarkupExtension.TranslationData("title", typeof(TH)) });
        }
        #endregion IPartImportsSatisfiedNotification Members
        #endregion Dependent Properties

        /// <summary>
        /// The same settings object is stored in the model and in this window. Calling this before
        /// Dao has created the model throws, because _model is null.
        /// </summary>
        public void ApplyTrackLogSettings(PassTrackPluginProperties prop)
        {
            _model.PluginProperties = prop;
            _properties = prop;

            SetTrackRecordingTooltip();
        }

        /// <summary>
        /// Settings are applied on every call. Everything after the early return runs only while
        /// PassTrackIsInitialized is false, so a second call just re-applies the settings and
        /// rebuilds the recording tooltip.
        /// </summary>
        public void Init(PassTrackPluginProperties prop)
        {
            ApplyTrackLogSettings(prop);

            if (PassTrackIsInitialized)
                // Re-initialization
                return;

            // Dao may have created the model before any visualizer existed, so the visualizer is
            // handed to the model here.
            if (_mapVisualizer == null)
            { 
                _mapVisualizer = new MapVisualizer();
                _mapVisualizer.MapView = MapView;
                _model.MapVisualizer = _mapVisualizer;
            }

            // Both timers are stopped first so that no tick runs against half-configured state.
            // Their ticks also do nothing while the flag below is false.
            if (_toolTipDispatcherTimer != null)
            {
                _toolTipDispatcherTimer.Stop();
            }
            if (_checkTrackActivateDispatcherTimer != null)
            {
                _checkTrackActivateDispatcherTimer.Stop();
            }

            PassTrackIsInitialized = false;

            // The oldest track start date in the database becomes the default lower bound of the
            // date filter, so the first refresh shows all tracks.
            if (_dao != null)
            {
                // Set min date in model filter
                DateTime? dt = _dao.FindOldestTrackStartDate();
                if (dt.HasValue)
                    _model.DateFromFilter = dt.Value;

                _model.Refresh();
            }

            // The tooltip settings are in seconds and ToolTipService takes milliseconds. With the
            // defaults, the delay is 3 s, which gives 3000 ms, and the duration is 10 s, which
            // gives 10000 ms.
            ToolTipService.SetInitialShowDelay(MapView as UserControl, _minTooltipDelay * 1000);
            ToolTipService.SetBetweenShowDelay(MapView as UserControl, _minTooltipDelay * 1000);
            ToolTipService.SetShowDuration(MapView as UserControl, _minTooltipDuration * 1000);
            ToolTipService.SetHasDropShadow(MapView as UserControl, true);

            // This runs only once per window, because later Init calls return before reaching it.
            // Calling it again would attach a second MouseMove handler.
            CreateTooltip();

            if (_toolTipDispatcherTimer == null)
            {
                _toolTipDispatcherTimer = new DispatcherTimer();
                _toolTipDispatcherTimer.Tick += ToolTipDispatcherTimer_Tick;
                // The tick interval equals the tooltip delay, 3 seconds by default.
                _toolTipDispatcherTimer.Interval = new TimeSpan(0, 0, _minTooltipDelay);
            }

            // Update tooltip content (async) and make some delay
            _toolTipDispatcherTimer.Start();

            // The timer is created without an interval here. SetTimers sets its length in minutes.
            if (_checkTrackActivateDispatcherTimer == null)
            {
                _checkTrackActivateDispatcherTimer = new DispatcherTimer();
                _checkTrackActivateDispatcherTimer.Tick += TrackActivateDispatcherTimer_Tick;
            }
            _checkTrackActivateDispatcherTimer.Start();

            // IsTrackRecording is still false on the first Init, so the toggle starts recording
            // and sets the flag.
            if (_properties.TrackRecordingAutoStart)
            {
                // Start recording
                ActivateTrackRecordingCmd();
            }
            PassTrackIsInitialized = true;
        }

        /// <summary>
        /// Pending changes are saved before the shape files are closed, so the database and the
        /// files describe the same last track.
        /// </summary>
        public void BeforeDbUnload()
        {
            _dao.SaveChanges(); // Save changes in last track

            _mapVisualizer.CloseRecShapeFile();
            _mapVisualizer.CloseAllShapeFiles();
        }

        /// <summary>
        /// Refresh loads the tracks and their shape files before the model starts a track.
        /// StartTrack is called directly here, not through StartTrackRecording.
        /// </summary>
        public void AfterDbLoad()
        {
            // Load track and create ShapeFiles
            Model.Refresh();

            // Continue in last track
            Model.StartTrack(true);
        }

        /// <summary>
        /// CloseTrackRecording runs only if recording is active. The IsTrackRecording flag itself
        /// is not changed here. The save runs in every case.
        /// </summary>
        public void StopRecording()
        {
            if (_isTrackRecording)
                CloseTrackRecording();

            _dao.SaveChanges();
        }

        /// <summary>
        /// Builds a multi-line summary of the recording settings for the record button. For
        /// example, an interval of 5 appears as "5 sec", and a stop-after value of 30 appears as
        /// "30 min". Disabled limits show the localised "disabled" text instead of a number.
        /// </summary>
        public void SetTrackRecordingTooltip()
        {
            String autoStart = _properties.TrackRecordingAutoStart ? ATranslator<TH>.Localise("C_ON") : ATranslator<TH>.Localise("C_OFF");
            String autoContinue = _properties.TrackAutoContinue ? ATranslator<TH>.Localise("C_ON") : ATranslator<TH>.Localise("C_OFF");
            String minDist = _properties.TrackMinDistanceEnabled ? _properties.TrackMinDistance.ToString() : ATranslator<TH>.Localise("C_DISABLED");
            String maxDist = _properties.TrackMaxDistanceEnabled ? _properties.TrackMaxDistance.ToString() : ATranslator<TH>.Localise("C_DISABLED");
            String stopAfter = _properties.TrackRecordingStopAfterEnabled ? _properties.TrackRecordingStopAfter.ToString() + " min" : ATranslator<TH>.Localise("C_DISABLED");

            TrackRecordingTooltip = String.Format("{0} {1}\n  {2} : {3}\n  {4} : {5}\n  {6} : {7} sec\n  {8} : {9}\n  {10} : {11}\n  {12} : {13}",
                ATranslator<TH>.Localise("H_TRACK_REC"), (IsTrackRecording ? ATranslator<TH>.Localise("C_ACTIVE") : ""),
                ATranslator<TH>.Localise("TRACK_REC_AUTO_START"), autoStart,
                ATranslator<TH>.Localise("TRACK_AUTO_CONTINUE"), autoContinue,
                ATranslator<TH>.Localise("TRACK_REC_INTERVAL"), _properties.TrackRecordingInterval,
                ATranslator<TH>.Localise("TRACK_REC_MIN_DIST"), minDist,
                ATranslator<TH>.Localise("TRACK_REC_MAX_DIST"), maxDist,
                ATranslator<TH>.Localise("TRACK_REC_STOP_AFTER"), stopAfter);
        }

        /// <summary>
        /// This and the three setters below fill single fields of the model's current GPS position
        /// record. The coordinates themselves arrive through SetGpsCurrentPosition.
        /// </summary>
        public void SetGpsTime(DateTime? time)
        {
            _model.CurrentGpsPosition.GpsTime = time;
        }

        internal void SetAltitude(double? alt)
        {
            _model.CurrentGpsPosition.Altitude = alt;
        }

        internal void SetCOG(double? cog)
        {
            _model.CurrentGpsPosition.COG = cog;
        }

        internal void SetSOG(double? sog)
        {
            _model.CurrentGpsPosition.SOG = sog;
        }

        /// <summary>
        /// Set GPS current position in WGS-84
        /// </summary>
        /// <param name="lon"></param>
        /// <param name="lat"></param>
        public void SetGpsCurrentPosition(double lon, double lat)
        {
            if (!_isTrackRecording) // Ignore invalid calls
                return;

            // DispatcherTimer belongs to the UI thread, so a call from another thread stops it
            // through Dispatcher.Invoke. Stopping it keeps the stop-after timer from ending the
            // track while this fix is being handled.
            if (this.Dispatcher.CheckAccess())
            {
                _checkTrackActivateDispatcherTimer.Stop();
            }
            else
            {
                this.Dispatcher.Invoke(new Action(() => { _checkTrackActivateDispatcherTimer.Stop(); }));
            }
            try
            {
                Action addTrackPoint = null;

                lock (_lockObjectRec)
                {
                    // The elapsed time is measured against the last stored point before the new
                    // position is applied to the model.
                    TimeSpan time_delta = DateTime.Now - _model.LastGpsPointTime;

                    _model.SetCurrentGpsPosition(lon, lat, this.MapView.MapSRS);

                    // A fix is stored only if one of two limits has been passed. The first is more
                    // than TrackRecordingInterval seconds since the last point. The second is an
                    // enabled max distance that has been exceeded. In either case the fix must
                    // also move more than TrackMinDistance, unless it is the first coordinate.
                    // Example with interval 5, min 10 and max 100: a fix 3 s later and 150 away is
                    // stored. A fix 6 s later and 4 away is skipped.
                    double distTraveled = _model.CurrentGpsPosition.CalcDistanceTraveled();

                    // Add point
                    if (time_delta.TotalSeconds > _properties.TrackRecordingInterval || (_properties.TrackMaxDistanceEnabled && distTraveled > _properties.TrackMaxDistance))
                    {
                        // Distance passed or time passed and distance not over
                        if (distTraveled > _properties.TrackMinDistance || !_model.HasPreviousGPSCoord)
                        {
                            // Start recording - if is not ready
                            if (!_model.IsRecordingReady)
                            {
                                // StartTrackRecording enters the same Monitor again on this
                                // thread. Monitor locks are re-entrant, so this does not block.
                                StartTrackRecording(false); // Can add a new GPS point
                            }

                            // On the UI thread the point is added while the lock is still held.
                            if (this.Dispatcher.CheckAccess())
                            {
                                if (_model.IsRecordingReady) // Started point recording?
                                    _model.AddGPSPoint((float)distTraveled);
                            }
                            else
                            {
                                // Off the UI thread, the point is added through the dispatcher
                                // after the lock is released, since the UI thread may be waiting
                                // for the lock to start or close recording.
                                addTrackPoint = new Action(delegate
                                    {
                                        if (_model.IsRecordingReady) _model.AddGPSPoint((float)distTraveled);
                                    });
                            }

                        }
                    }
                }

                // Synchronous, so this fix is stored before the next one replaces the position.
                if (addTrackPoint != null)
                    this.Dispatcher.Invoke(addTrackPoint);
            }
            finally
            {
                // Runs even when handling fails, so the stop-after timer is always restarted,
                // again through the dispatcher when called off the UI thread.
                if (this.Dispatcher.CheckAccess())
                {
                    _checkTrackActivateDispatcherTimer.Start();
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(() => { _checkTrackActivateDispatcherTimer.Start(); }));
                }
            }
        }

        /// <summary>
        /// TrackRecordingStopAfter is in minutes; a value of 30 gives a 30-minute interval. The
        /// timer is started only when the feature is enabled and Init has finished.
        /// </summary>
        public void SetTimers()
        {
            if (_checkTrackActivateDispatcherTimer != null)
            {
                _checkTrackActivateDispatcherTimer.Interval = new TimeSpan(0, _properties.TrackRecordingStopAfter, 0);
                if (_properties.TrackRecordingStopAfterEnabled && PassTrackIsInitialized)
                    _checkTrackActivateDispatcherTimer.Start();
            }
        }

        #region Command_Actions
        /// <summary>
        /// A track counts as zero-length when its DistanceTraveled is missing or below this
        /// threshold, in whatever unit DistanceTraveled is stored.
        /// </summary>
        const double DISTANCE_NEAR_ZERO = 10.0;

        private void RemoveZeroLengthTrackCmd()
        {
            // The track whose id is stored as RecordingTrackId in the plugin properties is never
            // selected for removal.
            List<Track> tracks = _model.AllTracks.Where(t => t.TrackId != _properties.RecordingTrackId 
                && (!t.DistanceTraveled.HasValue || (t.DistanceTraveled.HasValue && t.DistanceTraveled.Value < DISTANCE_NEAR_ZERO))).ToList();
            if (tracks.Count > 0)
            {
                // One confirmation covers the whole batch. Answering No deletes nothing.
                bool result = MessageBox.Show(string.Format("Delete all {0} zero-legth logs ?", tracks.Count), ATranslator<TH>.Localise("title"), MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                if (result == true)
                {
                    foreach (Track t in tracks)
                    {
                        DeleteTrack(t);
                    }
                }
                tracks.Clear();
            }
            else
                MessageBox.Show("There are no zero-legth logs", ATranslator<TH>.Localise("title"));
        }

        /// <summary>
        /// In Extended selection mode, the selected grid rows are deleted and the track argument is
        /// ignored. In Single selection mode, only the passed track is deleted, after a
        /// confirmation.
        /// </summary>
        private void DeleteTrackCmd(Track track)
        {
            if (TracksDataGrid.SelectionMode == DataGridSelectionMode.Extended)
            {
                // Extended selection mode - accept more then 1 selected tracks
                int selCount = TracksDataGrid.SelectedItems.Count;
                // Zero selected rows does nothing. One selected row is deleted without asking.
                // Only two or more selected rows trigger the confirmation prompt.
                bool result = selCount > 0;
                if (selCount > 1)
                {
                    result = System.Windows.MessageBox.Show(ATranslator<TH>.Localise("C_DELETE_TRACKS_MSG"),
                        ATranslator<TH>.Localise("title"), System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes;
                }
                if (result == true)
                {
                    // The active recording track is filtered out. Deletion then runs over this
                    // copied list rather than while enumerating SelectedItems.
                    List<Track> selTracks = new List<Track>();
                    foreach (Track t in TracksDataGrid.SelectedItems)
                    {
                        if (!_model.IsRecordingReady || t.TrackId != _model.RecordingTrack.TrackId)
                            selTracks.Add(t);
                    }
                    foreach (Track t in selTracks)
                    {
                        DeleteTrack(t);
                    }

                    selTracks.Clear();
                }
            }
            else
            {
                // Single selection mode
                if (System.Windows.MessageBox.Show(ATranslator<TH>.Localise("C_DELETE_TRACKS_MSG"), ATranslator<TH>.Localise("title"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    DeleteTrack(track);
                }
            }
        }

        /// <summary>
        /// A visible track is first hidden through SetTrackVisibleCmd so its map layer is updated.
        /// The recording shape file is closed if this is the recording track. Only then does the
        /// model delete the track.
        /// </summary>
        private void DeleteTrack(Track track)
        {
            // Update display
            if (track.Visible)
            {
                track.Visible = false;
                SetTrackVisibleCmd(track);
            }
            if (_model.IsRecordingReady && track.TrackId == _model.RecordingTrack.TrackId)
            {
                // Closed recording shape file
                _mapVisualizer.CloseRecShapeFile();
            }
            _model.DeleteTrack(track);
        }

        /// <summary>
        /// Pending changes are saved before zooming. OnAutoPanModeTurnOff is raised only when
        /// ZoomToTrack reports success.
        /// </summary>
        private void ZoomToTrackCmd(Track track)
        {
            _dao.SaveChanges();

            if (_mapVisualizer.ZoomToTrack(track))
            {
                if (OnAutoPanModeTurnOff != null) OnAutoPanModeTurnOff(this, new EventArgs());
            }
        }

        private void SetTrackFilterCmd(object param)
        {
            _model.Refresh();
        }

        /// <summary>
        /// Toggle visibility of selected or current track
        /// </summary>
        /// <param name="track"></param>
        private void ToggleTrackVisibilityCmd(Track track)
        {
            // The new state is the inverse of the current track's state and is applied to every
            // selected row. For example, if the current track is visible and two other selected
            // tracks are hidden, all three end up hidden.
            bool vis = track.Visible;
            if (TracksDataGrid.SelectionMode == DataGridSelectionMode.Extended)
            {
                // Extended selection mode - accept more then 1 selected tracks
                foreach (Track t in TracksDataGrid.SelectedItems)
                {
                    t.Visible = !vis;
                    SetTrackVisibleCmd(t);
                }
            }
            else
            {
                track.Visible = !vis;
                SetTrackVisibleCmd(track);
            }
        }

        /// <summary>
        /// Recalculate visibility of recording track (logging layer) if is visible in model
        /// </summary>
        private void SetTrackLogLayerVisibilityCmd()
        {
            // Re-applies the recording track's own Visible value to its layers. It does nothing
            // when there is no model or no recording track.
            if (_model != null && _model.RecordingTrack != null)
                SetTrackVisibleCmd(_model.RecordingTrack);
        }

        private void SetTrackVisibleCmd(Track track)
        {
            // The recording track uses the visualizer's separate recording shape files. Every
            // other track is drawn from its own shape file, with the configured symbol color and
            // size.
            if (_model.IsRecordingReady && track.TrackId == _model.RecordingTrack.TrackId)
            {
                // Recording track - handle visibility of three shape files
                try
                {
                    _mapVisualizer.UpdateRecShapeFilesVisibility(_model.RecordingTrack.Visible);
                }
                catch (Exception ex)
                {
                    // Visibility errors are logged and swallowed, so a failed layer update leaves
                    // the command usable.
                    logger.ErrorException("", ex);
                }
            }
            else
            {
                // Turn shape file ON/OFF
                // Recreate StringPath anyway - after the track was set as "recording", the shape file 
                // does not contain the last points 
                try
                {
                    // Errors here are also logged and not rethrown.
                    _mapVisualizer.UpdateTrackVisibility(track, _properties.TrackSymbolColor, _properties.TrackSymbolSize);
                }
                catch (Exception ex)
                {
                    logger.ErrorException("", ex);
                }
            }
        }

        /// <summary>
        /// Start new track and close old one
        /// </summary>
        /// <param name="track"></param>
        private void StartNewTrackCmd(Track track)
        {
            // Start the new track as recording (AutoCont=N)
            CloseTrackRecording();

            // The old track is closed and a new one is forced. Each of these calls takes the
            // recording lock separately. The track argument is not used.
            StartTrackRecording(true); // Do not add GPS point

            SetTrackRecordingTooltip();

            _dao.SaveChanges();
        }

        /// <summary>
        /// The flag is set after the start or close call, so the start path runs while
        /// IsTrackRecording is still false. Errors from either call are logged inside it and do not
        /// stop the flag from changing.
        /// </summary>
        private void ActivateTrackRecordingCmd()
        {
            bool recordingActivated = !IsTrackRecording;
            if (recordingActivated)
                StartTrackRecording(false); // Can add new GPS point
            else
                CloseTrackRecording();

            // Activate track recording
            IsTrackRecording = recordingActivated;
            SetTrackRecordingTooltip();
        }

        private void ConvertTrackToRouteCmd(Track track)
        {
            // The wizard reads the track's points from its shape file. A confirmed dialog raises
            // OnNewRoute with the id of the route the wizard created.
            string shapeFileName = _mapVisualizer.GetShapeFileName(track.TrackId);

            var wizard = new ConvertTrackToRouteWindow(_dao)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                RouteName = track.Name,
                ShapeFileName = shapeFileName
            };

            bool? dlgResult = wizard.ShowDialog();
            if (dlgResult.HasValue && dlgResult.Value)
            {
                if (OnNewRoute != null) OnNewRoute(this, new NewRouteEventArgs(wizard.RouteId));
            }
        }

        private void ExportAllTracksCmd()
        {
            var fileDialog = new Microsoft.Win32.SaveFileDialog();

            fileDialog.AddExtension = true;
            fileDialog.OverwritePrompt = true;
            fileDialog.FileName = ATranslator<TH>.Localise("TRACK_MGR_CAPTION"); // Default file name
            fileDialog.Filter = ATranslator<TH>.Localise("GPX_FILE_FILTER");

            if (fileDialog.ShowDialog() == true)
            {
                // FilterIndex is 1-based. Only the first entry of the localised filter is handled
                // here, as GPX.
                switch (fileDialog.FilterIndex)
                {
                    case 1:
                        ExportTracksToGpx(_model.AllTracks, fileDialog.FileName);
                        break;
                    default:
                        System.Windows.MessageBox.Show(ATranslator<TH>.Localise("M_NOT_SUPPORTED_FILE"));
                        break;
                }
            }
        }

        /// <summary>
        /// The filter entries map in order to GPX, DLS text and DLS MDB. This catch only covers
        /// errors thrown before a worker starts. Worker errors arrive through RunWorkerCompleted.
        /// </summary>
        private void ImportTracksCmd()
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = ATranslator<TH>.Localise("TRACK_FILE_FILTER");

            if (fileDialog.ShowDialog() == true)
            {
                try
                {
                    switch (fileDialog.FilterIndex)
                    {
                        case 1:
                            ImportTracksFromGpx(fileDialog.FileName);
                            break;
                        case 2:
                            ImportTracksFromDlsText(fileDialog.FileName);
                            break;
                        case 3:
                            ImportTracksFromDlsMdb(fileDialog.FileName);
                            break;
                        default:
                            System.Windows.MessageBox.Show(ATranslator<TH>.Localise("M_NOT_SUPPORTED_FILE"));
                            break;
                    }
                }
                catch (Exception exc)
                {
                    ShowImportError(exc);
                }
            }
        }

        /// <summary>
        /// Export track to a file
        /// </summary>
        /// <param name="track">Selected track</param>
        private void ExportTrackCmd(Track track)
        {
            var fileDialog = new Microsoft.Win32.SaveFileDialog();

            fileDialog.AddExtension = true;
            fileDialog.OverwritePrompt = true;
            // The default name is the localised caption followed by the track id. For track 42
            // that is the caption plus "-42".
            fileDialog.FileName = ATranslator<TH>.Localise("TRACK_MGR_CAPTION") + "-" + track.TrackId; // Default file name
            fileDialog.Filter = ATranslator<TH>.Localise("EXPORT_FILE_FILTER");

            if (fileDialog.ShowDialog() == true)
            {
                // Entries 1 to 3 of the export filter map to GPX, shape file and ASCII.
                switch (fileDialog.FilterIndex)
                {
                    case 1:
                        ExportTrackToGpx(track, fileDialog.FileName);
                        break;
                    case 2:
                        ExportTrackToShp(track, fileDialog.FileName);
                        break;
                    case 3:
                        ExportTrackToAscii(track, fileDialog.FileName);
                        break;
                    default:
                        System.Windows.MessageBox.Show(ATranslator<TH>.Localise("M_NOT_SUPPORTED_FILE"));
                        break;
                }
            }
        }

        #endregion Command_Actions

        /// <summary>
        /// Read a track from a shape file
        /// </summary>
        /// <param name="track"></param>
        /// <returns></returns>
        private IEnumerable<PointShape> GetTrackPoints(Track track)
        {
            // GetAllFeatures fills a collection before the layer is closed. The returned Select
            // runs later, but only over those in-memory features. Shapes that are not points come
            // back as null.
            ShapeFileFeatureLayer shapeFileFeatureLayer = new ShapeFileFeatureLayer(_mapVisualizer.GetShapeFileName(track.TrackId), ShapeFileReadWriteMode.ReadOnly);
            shapeFileFeatureLayer.Open();
            try
            {
                Collection<Feature> fs = shapeFileFeatureLayer.FeatureSource.GetAllFeatures(ReturningColumnsType.NoColumns);

                return fs.Select(f => f.GetShape() as PointShape);
            }
            finally
            {
                shapeFileFeatureLayer.Close();
            }
        }

        /// <summary>
        /// AllColumns is requested because the exporters read the PosDate column of each feature.
        /// </summary>
        private IEnumerable<Feature> GetTrackFeatures(Track track)
        {
            ShapeFileFeatureLayer shapeFileFeatureLayer = new ShapeFileFeatureLayer(_mapVisualizer.GetShapeFileName(track.TrackId), ShapeFileReadWriteMode.ReadOnly);
            shapeFileFeatureLayer.Open();
            try
            {
                return shapeFileFeatureLayer.FeatureSource.GetAllFeatures(ReturningColumnsType.AllColumns);
            }
            finally
            {
                shapeFileFeatureLayer.Close();
            }
        }

        #region Export Tracks
        /// <summary>
        /// Errors are logged and shown in a message box, and not rethrown. A partial file may
        /// remain after a failure.
        /// </summary>
        private void ExportTrackToAscii(Track track, string fileName)
        {
            try
            {
                IEnumerable<Feature> fs = GetTrackFeatures(track);

                using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.ASCII))
                {
                    // The file has the track name on its first line, then one line per point in
                    // the form lon,lat,"yyyy-MM-dd HH:mm:ssZ", for example 15.5,49.0,"…Z", with
                    // empty quotes for a point with no stored date. The DLS text import reads the
                    // coordinates back in this same order.
                    sw.WriteLine(track.Name);

                    fs.ForEach(
                        (p) =>
                        {
                            PointShape pnt = p.GetShape() as PointShape;
                            if (pnt != null)
                            {
                                // PosDate holds a DateTime.ToBinary value as text. FromBinary
                                // restores the value and its kind, it is converted to UTC, and the
                                // "u" pattern prints it as yyyy-MM-dd HH:mm:ssZ.
                                string posDate = p.ColumnValues[TrackShapeFileColumns.PosDate.ToString()];
                                // Pozn.: Latitude to PRIMARY axe Y
                                //        Longitude to PRIMARY axe x
                                sw.WriteLine(string.Format("{0},{1},\"{2}\"", pnt.X.ToString(CultureInfo.InvariantCulture), pnt.Y.ToString(CultureInfo.InvariantCulture),
                                    string.IsNullOrEmpty(posDate) ? string.Empty : DateTime.FromBinary(long.Parse(posDate)).ToUniversalTime().ToString("u"))); // UTC
                            }
                        }
                        );
                }
            }
            catch (Exception exc)
            {
                logger.ErrorException(exc.Message, exc);
                System.Windows.MessageBox.Show(ATranslator<TH>.Localise("M_EXPORT_FAILED") + " " + exc.Message);
            }
        }

        /// <summary>
        /// CloneShapeFileStructure overwrites any existing target with an empty copy that has the
        /// track file's columns. The features are then copied into it.
        /// </summary>
        private void ExportTrackToShp(Track track, string fileName)
        {
            try
            {
                // Clone structure & create shp file
                ShapeFileFeatureSource.CloneShapeFileStructure(_mapVisualizer.GetShapeFileName(track.TrackId), fileName, OverwriteMode.Overwrite);

                // Export cloned shape file
                ShapeFileFeatureSource featureSource = new ShapeFileFeatureSource(fileName, ShapeFileReadWriteMode.ReadWrite);
                featureSource.Open();
                try
                {
                    // All features are added in one transaction. The layer is closed in the
                    // finally block even if the commit throws.
                    featureSource.BeginTransaction();

                    IEnumerable<Feature> fs = GetTrackFeatures(track);
                    fs.ForEach(f => featureSource.AddFeature(f));

                    featureSource.CommitTransaction();
                }
                finally
                {
                    featureSource.Close();
                }
            }
            catch (Exception exc)
            {
                logger.ErrorException(exc.Message, exc);
                System.Windows.MessageBox.Show(ATranslator<TH>.Localise("M_EXPORT_FAILED") + " " + exc.Message);
            }
        }

        /// <summary>
        /// A single track is written through the same path as all tracks, so both exports use the
        /// background worker and the busy indicator.
        /// </summary>
        private void ExportTrackToGpx(Track track, string fileName)
        {
            ExportTracksToGpx(new Track[] { track }, fileName);
        }

        /// <summary>
        /// The writer runs on a BackgroundWorker. RunWorkerCompleted is raised back on the thread
        /// that started it, and there it clears the busy flag. DoExportTracksToGpx catches its own
        /// errors, so the completion handler never sees a failure.
        /// </summary>
        private void ExportTracksToGpx(IEnumerable<Track> tracks, string fileName)
        {
            BackgroundWorker exportWorker = new BackgroundWorker();
            exportWorker.DoWork += (o, ea) => DoExportTracksToGpx(tracks, fileName);
            exportWorker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
                {
                    MainWindow.IsBusy = false;
                };

            MainWindow.IsBusy = true;
            exportWorker.RunWorkerAsync();
        }
        #endregion Export Tracks

        #region Import Tracks
        /// <summary>
        /// Shows an import that failed at once in ImportTracksCmd or later in its worker; null means
        /// no failure. After a worker's failure the tracks stored so far stay, so the list is still
        /// refreshed.
        /// </summary>
        private void ShowImportError(Exception error)
        {
            // A null error means the worker succeeded, so nothing is logged or shown.
            if (error == null)
                return;

            logger.ErrorException(error.Message, error);
            System.Windows.MessageBox.Show(ATranslator<TH>.Localise("M_IMPORT_FAILED") + " " + error.Message);
        }

        /// <summary>
        /// Public, so the host can import a file directly as well as through ImportTracksCmd.
        /// </summary>
        public void ImportTracksFromGpx(string fileName)
        {
            if (!File.Exists(fileName))
                return;

            // If the file is missing, this returns silently. Saving and Refresh happen in
            // RunWorkerCompleted, after the worker has ended.
            BackgroundWorker importWorker = new BackgroundWorker();
            importWorker.DoWork += (o, ea) => DoImportTracksFromGpx(fileName);
            importWorker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
            {
                MainWindow.IsBusy = false;
                ShowImportError(ea.Error);
                _dao.SaveChanges();
                Model.Refresh();
            };

            MainWindow.IsBusy = true;
            importWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Same background flow as the GPX import, with the text parser as the worker body.
        /// </summary>
        public void ImportTracksFromDlsText(string fileName)
        {
            if (!File.Exists(fileName))
                return;

            BackgroundWorker importWorker = new BackgroundWorker();
            importWorker.DoWork += (o, ea) => DoImportTracksFromDlsText(fileName);
            importWorker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
            {
                MainWindow.IsBusy = false;
                ShowImportError(ea.Error);
                _dao.SaveChanges();
                Model.Refresh();
            };

            MainWindow.IsBusy = true;
            importWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Unlike the other imports, this one enables the busy overlay's cancel button. The worker
        /// polls it through MainWindow.IsBusyCanceled.
        /// </summary>
        public void ImportTracksFromDlsMdb(string fileName)
        {
            if (!File.Exists(fileName))
                return;

            BackgroundWorker importWorker = new BackgroundWorker();
            importWorker.DoWork += (o, ea) => DoImportTracksFromDlsMdb(fileName);
            importWorker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
            {
                MainWindow.IsBusy = false;
                MainWindow.IsBusyCancelEnabled = false;
                ShowImportError(ea.Error);
                _dao.SaveChanges();
                Model.Refresh();
            };

            MainWindow.IsBusy = true;
            // Both flags are set before the worker starts, so the first progress check can already
            // see the cancel state.
            MainWindow.IsBusyCancelEnabled = true;
            importWorker.RunWorkerAsync();
        }
        #endregion Import Tracks

        #region Do Export / Import
        private void DoExportTracksToGpx(IEnumerable<Track> tracks, string fileName)
        {
            // In the point template, "yyy" prints the year with at least three digits, so
            // four-digit years appear in full. "FFF" drops trailing zero fractions of a second.
            const string GPX_FILE_HEADER_TEMPLATE = "<?xml version=\"1.0\" encoding=\"{0}\" ?>\n<gpx version=\"1.1\" creator=\"Navis\" xmlns=\"http://www.topografix.com/GPX/1/1\" xmlns:nmea=\"http://welnevel.cz/2010/06/navis/gpx/nmea/\">";
            const string GPX_FILE_TRACK_HEADER_TEMPLATE = "  <trk>\n    <name>{0}</name>\n    <desc>{1}</desc>\n    <src>{2}</src>\n    <trkseg>";
            const string GPX_FILE_TRKPT_SIMPLE_TEMPLATE = "      <trkpt lat=\"{0}\" lon=\"{1}\">\n        <time>{2:yyy-MM-ddTHH:mm:ss.FFFZ}</time>\n      </trkpt>";
            const string GPX_FILE_TRKPT_SIMPLE_NOTIME_TEMPLATE = "      <trkpt lat=\"{0}\" lon=\"{1}\">\n      </trkpt>";
            const string GPX_FILE_TRACK_TAIL_TEMPLATE = "    </trkseg>\n  </trk>";
            const string GPX_FILE_TAIL_TEMPLATE = "</gpx>";

            try
            {
                using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.UTF8))
                {
                    // Header
                    sw.WriteLine(String.Format(GPX_FILE_HEADER_TEMPLATE, Encoding.UTF8.WebName));

                    // Track name and notes are escaped with SecurityElement.Escape, so characters
                    // such as & and < become entities inside the name and desc elements. The
                    // creator and src fields are fixed text.
                    foreach (Track track in tracks)
                    {
                        // Track header
                        sw.WriteLine(String.Format(GPX_FILE_TRACK_HEADER_TEMPLATE, System.Security.SecurityElement.Escape(track.Name), System.Security.SecurityElement.Escape(track.TrackNotes), "Navis"));

                        // Track points
                        IEnumerable<Feature> fs = GetTrackFeatures(track);

                        fs.ForEach(
                            (p) =>
                            {
                                PointShape pnt = p.GetShape() as PointShape;
                                if (pnt != null)
                                {
                                    // A point with no stored date is written without a time
                                    // element.
                                    if (string.IsNullOrEmpty(p.ColumnValues[TrackShapeFileColumns.PosDate.ToString()]))
                                    {
                                        // GPX puts latitude first. The shape's Y holds latitude
                                        // and its X holds longitude.
                                        sw.WriteLine(String.Format(GPX_FILE_TRKPT_SIMPLE_NOTIME_TEMPLATE, pnt.Y.ToString(CultureInfo.InvariantCulture), pnt.X.ToString(CultureInfo.InvariantCulture)));
                                    }
                                    else
                                    {
                                        // Time is UTC + DateTimeKind = Utc/Local
                                        sw.WriteLine(String.Format(GPX_FILE_TRKPT_SIMPLE_TEMPLATE, pnt.Y.ToString(CultureInfo.InvariantCulture), pnt.X.ToString(CultureInfo.InvariantCulture),
                                            DateTime.FromBinary(long.Parse(p.ColumnValues[TrackShapeFileColumns.PosDate.ToString()])).ToUniversalTime()));
                                    }
                                }
                            }
                            );

                        // Track tail
                        sw.WriteLine(GPX_FILE_TRACK_TAIL_TEMPLATE);
                    }

                    // Tail
                    sw.WriteLine(GPX_FILE_TAIL_TEMPLATE);
                }
            }
            catch (Exception exc)
            {
                logger.ErrorException(exc.Message, exc);
                System.Windows.MessageBox.Show(ATranslator<TH>.Localise("M_EXPORT_FAILED") + " " + exc.Message);
            }
        }
        
        /// <summary>
        /// The import uses its own NavisDAO, not _dao. The window's own DAO is saved and the model
        /// refreshed only after the worker completes. DTDs are ignored and no external resources
        /// are resolved while the file is loaded.
        /// </summary>
        private void DoImportTracksFromGpx(string fileName)
        {
            using (NavisDAO dao = new NavisDAO())
            { 
                XDocument doc;
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(fileName, readerSettings))
                {
                    doc = XDocument.Load(reader);
                }
                // Elements are looked up in whatever default namespace the root declares, not in a
                // fixed GPX namespace.
                XNamespace gpx = doc.Root.GetDefaultNamespace();

                IEnumerable<XElement> gpxTracks = doc.Descendants(gpx + "trk");
                foreach (var trk in gpxTracks)
                {
                    // Find tracks

                    Track track = new Track();
                    // Add new track
                    XElement name = trk.Element(gpx + "name");
                    track.Name = name != null ? name.Value : string.Empty; // track name
                    XElement desc = trk.Element(gpx + "desc");
                    track.TrackNotes = desc != null ? desc.Value : string.Empty; // track description
                    
                    // After AddTrack, the track's TrackId is used to name the shape file created
                    // for it.
                    dao.AddTrack(track, true);

                    // Create shape file for the new track
                    _mapVisualizer.CreateShapeFile(track.TrackId);

                    // The bounds start at opposite extremes, so the first point sets all four. A
                    // track with no points keeps these extremes.
                    int pntCnt = 0;
                    double minX = double.MaxValue;
                    double minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;
                        
                    DateTime? startDate = null, endDate = null;

                    IEnumerable<XElement> segments = trk.Elements(gpx + "trkseg");
                    
                    foreach (var seg in segments)
                    {
                        IEnumerable<XElement> trackPoints = seg.Elements(gpx + "trkpt");
                        foreach (var trkpt in trackPoints)
                        {
                            if (trkpt != null)
                            {
                                // The waypoint's X and Y are used as longitude and latitude, and
                                // its CreateTime becomes the point's GPS time.
                                Waypoint wpt = NavisDbImpExp.ReadWaypointFromGpx(trkpt);
                                // Add tpt points
                                GpsPositionRecord rec = new GpsPositionRecord();
                                rec.GpsCoord = new Coordinate(wpt.X, wpt.Y);
                                rec.ProjectedPosition = rec.GpsCoord.Project(this.MapView.MapSRS);
                                rec.GpsTime = wpt.CreateTime;

                                // Every segment's points go into one track, so segment boundaries
                                // from the file are not kept.
                                Model.AddTrackPoint(rec, track.TrackId, MapView.MapSRS);

                                minX = Math.Min(minX, rec.GpsCoord.Longitude);
                                minY = Math.Min(minY, rec.GpsCoord.Latitude);
                                maxX = Math.Max(maxX, rec.GpsCoord.Longitude);
                                maxY = Math.Max(maxY, rec.GpsCoord.Latitude);

                                // StartDate comes from the first point in document order and
                                // EndDate from the last. A point without a time sets them to null.
                                if (pntCnt == 0)
                                    startDate = wpt.CreateTime;
                                endDate = wpt.CreateTime;

                                pntCnt++;
                            }
                        }
                    }
                    track.PntCount = pntCnt;
                    track.MinX = (float)minX;
                    track.MinY = (float)minY;
                    track.MaxX = (float)maxX;
                    track.MaxY = (float)maxY;
                    track.StartDate = startDate;
                    track.EndDate = endDate;
                    dao.SaveChanges();
                    // The spatial index is built after all points of this track have been added to
                    // its shape file.
                    ShapeFileFeatureLayer.BuildIndexFile(_mapVisualizer.GetShapeFileName(track.TrackId));
                }
            }
        }

        /// <summary>
        /// Each line that contains "/" and parses as a date starts a new track. Coordinate lines of
        /// the form lon,lat,… add points to the current track. Lines before the first date are
        /// ignored. Each finished track gets its counts, bounds and distance saved, and its shape
        /// file indexed.
        /// </summary>
        private void DoImportTracksFromDlsText(string fileName)
        {
            using (NavisDAO dao = new NavisDAO())
            { 
                using (StreamReader sr = new StreamReader(fileName))
                {
                    string line;
                    DateTime trackdate = DateTime.MinValue;
                    Track track = null;

                    int pntCnt = 0;
                    double distTraveled = 0.0;
                    double minX = double.MaxValue;
                    double minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;

                    Coordinate prevCoord = null;

                    while ((line = sr.ReadLine()) != null)
                    {
                        // Set time stamp
                        if (line.Contains("/") && DateTime.TryParse(line, out trackdate))
                        {
                            // Fractions of a second are dropped from the parsed time.
                            trackdate = new DateTime(trackdate.Year, trackdate.Month, trackdate.Day, trackdate.Hour, trackdate.Minute, trackdate.Second);

                            // The previous track is finished here even if it received no points.
                            if (track != null)
                            {
                                // Update track with...
                                track.PntCount = pntCnt;
                                track.MinX = (float)minX;
                                track.MinY = (float)minY;
                                track.MaxX = (float)maxX;
                                track.MaxY = (float)maxY;
                                track.DistanceTraveled = (float)distTraveled;

                                dao.SaveChanges();

                                // Complete shape file
                                ShapeFileFeatureLayer.BuildIndexFile(_mapVisualizer.GetShapeFileName(track.TrackId));
                            }

                            //Track marker - startig new track
                            track = new Track();
                            track.StartDate = trackdate;
                            track.TrackNotes = "Imported from DLS";

                            dao.AddTrack(track, true);

                            // Create shape file for the new track
                            _mapVisualizer.CreateShapeFile(track.TrackId);

                            // Clear counters
                            pntCnt = 0;
                            distTraveled = 0.0;
                            prevCoord = null;
                            minX = minY = double.MaxValue;
                            maxX = maxY = double.MinValue;
                        }
                        else if (track != null)
                        {
                            // process track
                            char[] split = { ',' };
                            String[] strCoords = line.Split(split);
                            // A line with fewer than three comma-separated fields ends reading for
                            // the whole file, not just the current track. For example, "15.5,49.0"
                            // has two fields and stops the import. The last track is still
                            // finished below if it has points.
                            if (strCoords.Length <= 2)
                                break;

                            double latitude = 0.0, longitude = 0.0;
                            // Numbers are parsed with the current culture. A line whose first two
                            // fields do not parse is skipped.
                            if (double.TryParse(strCoords[0], out longitude) && double.TryParse(strCoords[1], out latitude))
                            {
                                // Add trkpt
                                GpsPositionRecord rec = new GpsPositionRecord();
                                rec.GpsCoord = new Coordinate(longitude, latitude);
                                rec.ProjectedPosition = rec.GpsCoord.Project(this.MapView.MapSRS);

                                Model.AddTrackPoint(rec, track.TrackId, MapView.MapSRS);

                                // Distance is summed between consecutive points of the same track,
                                // starting from the second point, in Coordinate.Distance's unit.
                                if (prevCoord != null)
                                    distTraveled += Math.Abs(rec.GpsCoord.Distance(prevCoord));

                                prevCoord = rec.GpsCoord;

                                minX = Math.Min(minX, rec.GpsCoord.Longitude);
                                minY = Math.Min(minY, rec.GpsCoord.Latitude);
                                maxX = Math.Max(maxX, rec.GpsCoord.Longitude);
                                maxY = Math.Max(maxY, rec.GpsCoord.Latitude);
                                pntCnt++; // count point
                            }
                        }
                    }

                    // The last track is finished only if it received points. A trailing date line
                    // with no coordinates leaves a track with no counts set.
                    if (pntCnt > 0)
                    {
                        // Update last track with...
                        track.PntCount = pntCnt;
                        track.MinX = (float)minX;
                        track.MinY = (float)minY;
                        track.MaxX = (float)maxX;
                        track.MaxY = (float)maxY;
                        track.DistanceTraveled = (float)distTraveled;

                        dao.SaveChanges();

                        // Complete shape file
                        ShapeFileFeatureLayer.BuildIndexFile(_mapVisualizer.GetShapeFileName(track.TrackId));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the "NavLog" table row by row. x and y are converted from radians to degrees. A
        /// row with category 4, or the first row, starts a new track. The work runs on the import
        /// worker and reports progress and cancellation through MainWindow.
        /// </summary>
        public void DoImportTracksFromDlsMdb(string fileName)
        {
            using (NavisDAO dao = new NavisDAO())
            { 
                Track track = null;

                int pntCnt = 0;
                int totalCnt = 0;
                DateTime trackdate = DateTime.MinValue;
                double distTraveled = 0.0;
                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;

                Coordinate prevCoord = null;

                MdbLoader dbl = new MdbLoader(fileName);
                MainWindow.BusyProgressValue = 0.0;

                using (DataTable dt = dbl.LoadDataTable("NavLog"))
                using (DataTableReader reader = dt.CreateDataReader())
                {
                    do
                    {
                        // The total row count is the basis for the progress percentage.
                        int rows = dt.Rows.Count; // Number of rows in the table

                        while (reader.Read())
                        {
                            // Progress and the cancel flag are checked every tenth row. With 250
                            // rows and 120 read, integer arithmetic gives 100*120/250 = 48.
                            if (totalCnt % 10 == 0)
                            {
                                // Update progress
                                MainWindow.BusyProgressValue = 100 * totalCnt / rows;
                                if (MainWindow.IsBusyCanceled)
                                {
                                    string msg = ATranslator<TH>.Localise("Q_CANCEL_IMPORT");
                                    string caption = ATranslator<TH>.Localise("title");
                                    if (MessageBox.Show(msg, caption, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                    {
                                        // Leaving the read loop keeps the tracks imported so far.
                                        // The last track is still finished after the loop.
                                        break; // while (reader.Read())
                                    }
                                }
                            }

                            // Read item - file mapping: Nav -> File
                            int category = Convert.ToInt32(reader["category"]);
                            DateTime timestamp = Convert.ToDateTime(reader["LogDateTime"]);
                            double X = Convert.ToDouble(reader["x"]);
                            double Y = Convert.ToDouble(reader["y"]);

                            const double RAD_TO_DEC = 180.0 / Math.PI;
                            // Convert to decimal
                            X = X * RAD_TO_DEC;
                            Y = Y * RAD_TO_DEC;

                            if (track == null || category == 4)
                            {
                                // Category 4 marks the start of a new track
                                // Start a new track
                                if (track != null)
                                {
                                    // Update track with...
                                    track.PntCount = pntCnt;
                                    track.MinX = (float)minX;
                                    track.MinY = (float)minY;
                                    track.MaxX = (float)maxX;
                                    track.MaxY = (float)maxY;
                                    track.DistanceTraveled = (float)distTraveled;
                                    // trackdate still holds the previous row's timestamp, which
                                    // was the last row of the track being closed.
                                    if (trackdate != DateTime.MinValue)
                                    {
                                        track.EndDate = trackdate; // Last item in track
                                    }

                                    dao.SaveChanges();

                                    // Complete shape file
                                    ShapeFileFeatureLayer.BuildIndexFile(_mapVisualizer.GetShapeFileName(track.TrackId));
                                }

                                track = new Track();
                                track.StartDate = timestamp;
                                track.TrackNotes = "Imported from DLS";

                                dao.AddTrack(track, true);

                                // Create shape file for the new track
                                _mapVisualizer.CreateShapeFile(track.TrackId);

                                // Start new track - clear data
                                pntCnt = 0;
                                distTraveled = 0.0;
                                prevCoord = null;
                                minX = minY = double.MaxValue;
                                maxX = maxY = double.MinValue;
                            }

                            // Rows with a zero x or y add no point. They still count toward
                            // progress and update trackdate.
                            if (X != 0.0 && Y != 0.0)
                            {
                                // Add tpt points
                                GpsPositionRecord rec = new GpsPositionRecord();
                                rec.GpsCoord = new Coordinate(X, Y);
                                rec.ProjectedPosition = rec.GpsCoord.Project(this.MapView.MapSRS);
                                rec.GpsTime = timestamp;

                                Model.AddTrackPoint(rec, track.TrackId, MapView.MapSRS);

                                if (prevCoord != null)
                                    distTraveled += Math.Abs(rec.GpsCoord.Distance(prevCoord));

                                prevCoord = rec.GpsCoord;

                                minX = Math.Min(minX, rec.GpsCoord.Longitude);
                                minY = Math.Min(minY, rec.GpsCoord.Latitude);
                                maxX = Math.Max(maxX, rec.GpsCoord.Longitude);
                                maxY = Math.Max(maxY, rec.GpsCoord.Latitude);
                                pntCnt++; // count point
                            }

                            trackdate = timestamp;
                            totalCnt++; // Count total points
                        }
                    } while (reader.NextResult());
                }

                // Progress is set to 100 after the loop, whether reading finished or was
                // cancelled.
                MainWindow.BusyProgressValue = 100.0;

                if (pntCnt > 0)
                {
                    // Update last track with...
                    track.PntCount = pntCnt;
                    track.MinX = (float)minX;
                    track.MinY = (float)minY;
                    track.MaxX = (float)maxX;
                    track.MaxY = (float)maxY;
                    track.DistanceTraveled = (float)distTraveled;
                    if (trackdate != DateTime.MinValue)
                    {
                        track.EndDate = trackdate; // Last item in track
                    }

                    dao.SaveChanges();

                    // Complete shape file
                    ShapeFileFeatureLayer.BuildIndexFile(_mapVisualizer.GetShapeFileName(track.TrackId));
                }
            }
        }

        #endregion Do Export / Import

        #region Track Logging
        /// <summary>
        /// Monitor.Enter with a ref flag releases the lock only if it was taken. StartTrack errors
        /// are logged and not rethrown, so callers check IsRecordingReady to see if recording
        /// started. The lock is re-entrant, so SetGpsCurrentPosition may call this while already
        /// holding it.
        /// </summary>
        private void StartTrackRecording(bool forceNewTrack)
        {
            bool gotLock = false;
            try
            {
                System.Threading.Monitor.Enter(_lockObjectRec, ref gotLock);

                try
                {
                    _model.StartTrack(forceNewTrack);
                }
                catch (Exception exc)
                {
                    logger.ErrorException("Open tracking", exc);
                }
            }
            finally
            {
                if (gotLock) System.Threading.Monitor.Exit(_lockObjectRec);
            }
        }

        /// <summary>
        /// Same locking as StartTrackRecording. EndTrack errors are logged and swallowed.
        /// </summary>
        private void CloseTrackRecording()
        {
            bool gotLock = false;
            try
            {
                System.Threading.Monitor.Enter(_lockObjectRec, ref gotLock);

                try
                {
                    _model.EndTrack();
                }
                catch (Exception exc)
                {
                    logger.ErrorException("CloseTrack", exc);
                }
            }
            finally
            {
                if (gotLock) System.Threading.Monitor.Exit(_lockObjectRec);
            }
        }
        #endregion Track Logging

        #region Show Tooltip
        /// <summary>
        /// The cached tooltip text and the last mouse position (WGS84) at which it was computed.
        /// The position check keeps the tooltip from being rebuilt while the mouse stands still.
        /// </summary>
        private String _tooltipContent = null;
        private double _previousMapTooltipX = 0.0;
        private double _previousMapTooltipY = 0.0;

        /// <summary>
        /// Tooltip delay and show duration, both in seconds. Init converts them to milliseconds for
        /// ToolTipService.
        /// </summary>
        private int _minTooltipDelay = 3;
        private int _minTooltipDuration = 10;

        private DateTime _toolTipClosedTime = DateTime.MinValue;

        /// <summary>
        /// Returns an empty string when no track point is found. Callers treat empty text as a
        /// signal to keep the tooltip closed.
        /// </summary>
        private String GetClosestTrackPointContent()
        {
            int trackId;
            GpsPositionRecord logRec;

            StringBuilder sb = new StringBuilder();

            PointShape pnt = new PointShape(MapView.MouseWgsX, MapView.MouseWgsY);
            // The mouse position is in WGS84 (EPSG 4326) and is projected into the map's SRS
            // before searching for the nearest point.
            pnt.ProjectMe(4326, MapView.MapSRS);

            bool hasPoint = _mapVisualizer.FindClosestTrackPoint(pnt, out trackId, out logRec);
            if (hasPoint)
            {
                sb.Append(String.Format("Track Id={0}\n", trackId));
                Track tr = _model.FindTrackById(trackId);
                if (tr != null && !string.IsNullOrEmpty(tr.Name))
                {
                    sb.Append(String.Format("Track name={0}\n", tr.Name));
                }
                sb.Append(String.Format("Date={0:f}\n", logRec.GpsTime));
                // The speed and course values are formatted with the WPF value converters, called
                // directly with no target type, parameter or culture.
                sb.Append(String.Format("SOG={0} COG={1}\n", new SpeedConverter().Convert(logRec.SOG, null, null, null),
                    new CourseConverter().Convert(logRec.COG, null, null, null)));
                sb.Append(String.Format("Lat={0} Lon={1} Alt={2:F1}", LatitudeConverter.ConvertToString(logRec.GpsCoord.Latitude),
                    LongitudeConverter.ConvertToString(logRec.GpsCoord.Longitude), logRec.Altitude));
            }

            return sb.ToString();
        }

        private void CreateTooltip()
        {
            _tooltip = new ToolTip();
            _tooltip.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            _tooltip.Visibility = Visibility.Visible;
            _tooltip.Opened += tooltip_Opened;
            _tooltip.Closed += tooltip_Closed;
            (MapView as UserControl).MouseMove += TrackManagerWindow_MouseMove;

            (MapView as UserControl).ToolTip = _tooltip;
        }

        /// <summary>
        /// Any mouse movement closes an open tooltip. The tooltip timer can open it again after the
        /// delay.
        /// </summary>
        private void TrackManagerWindow_MouseMove(object sender, MouseEventArgs e)
        {
            // In case the tooltip is shown try to close it
            if (_tooltip.IsOpen)
            {
                _tooltip.IsOpen = false;
            }
        }

        /// <summary>
        /// Example: with StopAfter set to 30 and the last point 31 minutes ago, the track is closed
        /// and this timer stops. IsTrackRecording stays true, so later fixes still reach
        /// SetGpsCurrentPosition, which restarts recording when the model reports it is not ready.
        /// </summary>
        private void TrackActivateDispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (PassTrackIsInitialized)
            {
                TimeSpan time_delta = DateTime.Now - _model.LastGpsPointTime;
                // Just lock after some start delay
                if (_properties.TrackRecordingStopAfterEnabled && time_delta.TotalMinutes > _properties.TrackRecordingStopAfter)
                {
                    CloseTrackRecording();
                    _checkTrackActivateDispatcherTimer.Stop();
                }
            }
        }

        private DispatcherTimer _toolTipDispatcherTimer;
        private MapVisualizer _mapVisualizer;
        private PassTrackModel _model;
        private PassTrackPluginProperties _properties;
        private IMainWindow _mainWindow;
        private NavisDAO _dao = null;

        private ToolTip _tooltip;        

        /// <summary>
        /// The tooltip is skipped before Init finishes, while it is already open, while no track
        /// layer is visible, or while a map editing action is in progress.
        /// </summary>
        private void ToolTipDispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!PassTrackIsInitialized)
                return;
            if (_tooltip == null) 
                return;
            if (_tooltip.IsOpen) 
                return;
            if (!(_mapVisualizer.IsRecTrackVisible || _mapVisualizer.IsPassTrackVisible)) 
                return;
            if (_mapVisualizer.IsEditingMapAction)
                return;

            // Try to display tooltip

            TimeSpan closedDeltaTime = DateTime.Now.Subtract(_toolTipClosedTime);
                
            // Do not update tooltip doo often
            if ((MapView as UserControl).IsMouseOver)
            {
                // Example with a delay of 3: if the tooltip closed 2 seconds ago, this tick waits.
                // It also waits unless the mouse has moved since the last computed position.
                if (closedDeltaTime.TotalSeconds > _minTooltipDelay)
                {
                    if (_previousMapTooltipX != MapView.MouseWgsX || _previousMapTooltipY != MapView.MouseWgsY)
                    {
                        _tooltip.IsEnabled = false;
                        _tooltip.IsEnabled = true;
                        _tooltipContent = GetClosestTrackPointContent(); // Update content / must check result
                        // The tooltip opens only when there is text to show. Otherwise it stays
                        // closed and the new position is still recorded.
                        _tooltip.IsOpen = !string.IsNullOrEmpty(_tooltipContent); // Toggle only if we set content

                        _previousMapTooltipX = MapView.MouseWgsX;
                        _previousMapTooltipY = MapView.MouseWgsY;
                    }
                }
            }    
        }

        /// <summary>
        /// The close time starts the delay that ToolTipDispatcherTimer_Tick waits for before
        /// reopening the tooltip.
        /// </summary>
        private void tooltip_Closed(object sender, RoutedEventArgs e)
        {
            _toolTipClosedTime = DateTime.Now;
        }

        private void tooltip_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ToolTip)
            {
                ToolTip tp = (ToolTip)sender;

                // The cached text is used if present, otherwise the text is computed again. Empty
                // text closes the tooltip straight away.
                string content = String.IsNullOrEmpty(_tooltipContent) ? GetClosestTrackPointContent() : _tooltipContent;
                if (String.IsNullOrEmpty(content))
                { 
                    tp.IsOpen = false;
                }

                tp.Content = content;
            }
        }
        #endregion Show Tooltip

        private bool _passTrackIsInitialized = false;
        public bool PassTrackIsInitialized
        {
            get { return _passTrackIsInitialized; }
            private set { _passTrackIsInitialized = value; }
        }

        /// <summary>
        /// PropertyChanged is raised only when the value actually changes.
        /// </summary>
        public bool IsTrackRecording
        {
            get { return _isTrackRecording; }
            set
            {
                if (_isTrackRecording != value)
                {
                    _isTrackRecording = value;
                    PropertyChanged.Raise(() => IsTrackRecording);
                }
            }
        }

        public string TrackRecordingTooltip
        {
            get { return _trackRecordingTooltip; }
            set
            {
                if (_trackRecordingTooltip != value)
                {
                    _trackRecordingTooltip = value;
                    PropertyChanged.Raise(() => TrackRecordingTooltip);
                }
            }
        }

        public PassTrackModel Model
        {
            get { return _model;}
            set
            {
                if (_model != value)
                {
                    _model = value;
                    PropertyChanged.Raise(() => Model);
                }
            }
        }

        /// <summary>
        /// A new DAO replaces the model entirely and copies the current settings into it.
        /// _mapVisualizer may still be null at this point; Init supplies it. Assigning the same DAO
        /// again keeps the existing model.
        /// </summary>
        public NavisDAO Dao
        {
            get { return _dao; }
            set 
            {
                if (value != _dao)
                {
                    // Track loading is added in Init();
                    _dao = value;

                    Model = new PassTrackModel(this._mapVisualizer, _dao);
                    Model.PluginProperties = _properties;
                }
            }
        }

        /// <summary>
        /// Write-only from outside; only this class reads the map view.
        /// </summary>
        public IMapView MapView {private get; set;}

        public IMainWindow MainWindow
        {
            get { return this._mainWindow; }
            set 
            {
                _mainWindow = value;
            }
        }

        #region DataGrid_details
        /// <summary>
        /// Proxies the grid's own setting so the toggle command can bind to it and notify.
        /// </summary>
        public DataGridRowDetailsVisibilityMode RowDetailsVisMode
        {
            get { return TracksDataGrid.RowDetailsVisibilityMode; }
            set 
            { 
                TracksDataGrid.RowDetailsVisibilityMode = value;
                PropertyChanged.Raise(() => RowDetailsVisMode);
            }
        }

        /// <summary>
        /// Toggles row details between shown-when-selected and collapsed. With details shown, the
        /// grid switches to Single selection; otherwise it uses Extended. That mode decides which
        /// branch the delete and visibility commands take.
        /// </summary>
        public ICommand ShowDetailsCommand
        {
            get
            {
                if (_showDetailsCommand == null)
                    _showDetailsCommand = new RelayCommand((param) =>
                    {
                        RowDetailsVisMode = RowDetailsVisMode == DataGridRowDetailsVisibilityMode.VisibleWhenSelected ?
                            System.Windows.Controls.DataGridRowDetailsVisibilityMode.Collapsed:
                            System.Windows.Controls.DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
                        
                        // Update selection mode if there isn't to be any detail shown
                        TracksDataGrid.SelectionMode = TracksDataGrid.RowDetailsVisibilityMode == System.Windows.Controls.DataGridRowDetailsVisibilityMode.VisibleWhenSelected ?
                            DataGridSelectionMode.Single : DataGridSelectionMode.Extended;
                    });

                return _showDetailsCommand;
            }
        }

        public ICommand SetTrackFilterCommand
        {
            get
            {
                if (_setTrackFilterCommand == null)
                    _setTrackFilterCommand = new RelayCommand((param) => SetTrackFilterCmd(param));

                return _setTrackFilterCommand;
            }
        }

        public ICommand SetTrackLogLayerVisibilityCommand
        {
            get
            {
                if (_setTrackLogLayerVisibilityCommand == null)
                    _setTrackLogLayerVisibilityCommand = new RelayCommand((param) => SetTrackLogLayerVisibilityCmd(), (param) => _model != null);

                return _setTrackLogLayerVisibilityCommand;
            }
        }

        public ICommand SetTrackVisibleCommand
        {
            get
            {
                if (_setTrackVisibleCommand == null)
                    _setTrackVisibleCommand = new RelayCommand((param) => SetTrackVisibleCmd(Model.CurrentTrack), (param) => Model.CurrentTrack != null);

                return _setTrackVisibleCommand;
            }
        }

        public ICommand StartNewTrackCommand
        {
            get
            {
                if (_startNewTrackCommand == null)
                    _startNewTrackCommand = new RelayCommand((param) => StartNewTrackCmd(Model.CurrentTrack),
                        (param) => Model.IsRecordingReady && Model.CurrentTrack != null);

                return _startNewTrackCommand;
            }
        }

        public ICommand ToggleTrackVisibilityCommand
        {
            get
            {
                if (_toggleTrackVisibilityCommand == null)
                    _toggleTrackVisibilityCommand = new RelayCommand((param) => ToggleTrackVisibilityCmd(Model.CurrentTrack), (param) => Model.CurrentTrack != null);

                return _toggleTrackVisibilityCommand;
            }
        }

        public ICommand ActivateTrackRecordingCommand
        {
            get
            {
                if (_activateTrackRecordingCommand == null)
                    _activateTrackRecordingCommand = new RelayCommand((param) => ActivateTrackRecordingCmd());

                return _activateTrackRecordingCommand;
            }
        }

        public ICommand DeleteTrackCommand
        {
            get
            {
                // CanExecute blocks deleting the track that is currently recording.
                if (_deleteTrackCommand == null)
                    _deleteTrackCommand = new RelayCommand((param) => DeleteTrackCmd(Model.CurrentTrack),
                        (param) => Model.CurrentTrack != null && (!_model.IsRecordingReady || (Model.CurrentTrack.TrackId != _model.RecordingTrack.TrackId))); // Prevent deleting recording track

                return _deleteTrackCommand;
            }
        }

        public ICommand RemoveZeroLengthLogsCommand
        {
            get
            {
                if (_removeZeroLogsCommand == null)
                    _removeZeroLogsCommand = new RelayCommand((param) => RemoveZeroLengthTrackCmd());

                return _removeZeroLogsCommand;
            }
        }

        public ICommand ZoomToTrackCommand
        {
            get
            {
                // The view zooms to the current track, and a hidden track is made visible
                // afterwards.
                if (_zoomToTrackCommand == null)
                    _zoomToTrackCommand = new RelayCommand((param) => 
                        { 
                            ZoomToTrackCmd(Model.CurrentTrack);

                            if (!Model.CurrentTrack.Visible)
                            {
                                // Maximise track in map - full width and height if it is too small
                                Model.CurrentTrack.Visible = true;
                                SetTrackVisibleCmd(Model.CurrentTrack);
                            }
                        },
                        (param) => Model.CurrentTrack != null && Model.CurrentTrack.PntCount > 0);

                return _zoomToTrackCommand;
            }
        }

        public ICommand ExportTrackCommand
        {
            get
            {
                if (_exportTrackCommand == null)
                    _exportTrackCommand = new RelayCommand((param) => ExportTrackCmd(Model.CurrentTrack), 
                        (param) => Model.CurrentTrack != null && Model.CurrentTrack.PntCount > 0);

                return _exportTrackCommand;
            }
        }
                
        public ICommand ExportAllTracksCommand
        {
            get
            {
                if (_exportAllTracksCommand == null)
                    _exportAllTracksCommand = new RelayCommand((param) => ExportAllTracksCmd(), (param) => Model.AllTracks != null && Model.AllTracks.Count > 0);

                return _exportAllTracksCommand;
            }
        }

        public ICommand ImportTracksCommand
        {
            get
            {
                if (_importTracksCommand == null)
                    _importTracksCommand = new RelayCommand((param) => ImportTracksCmd(), (param) => true);

                return _importTracksCommand;
            }
        }

        public ICommand ConvertTrackToRouteCommand
        {
            get
            {
                if (_convertTrackCommand == null)
                    _convertTrackCommand = new RelayCommand((param) => ConvertTrackToRouteCmd(Model.CurrentTrack), (param) => Model.CurrentTrack != null && Model.CurrentTrack.PntCount > 0);

                return _convertTrackCommand;
            }
        }
        #endregion DataGrid_details

        /// <summary>
        /// Changing a date only refreshes the list when the date filter is switched on.
        /// </summary>
        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Model.IsDateFilterActive)
                _model.Refresh();
        }

        /// <summary>
        /// Both timers are stopped. They exist only after Init has run once.
        /// </summary>
        public void Dispose()
        {
            _toolTipDispatcherTimer.Stop();
            _checkTrackActivateDispatcherTimer.Stop();
        }
    }
}
