/*
 * Connects a track-recording manager window to the host's plugin event bus and ribbon menu. Once
 * imports are satisfied, it creates a database access object and hands it, with the map view and
 * main window, to the manager. It then subscribes to the manager's and the properties' events,
 * registers for GPS, database backup and startup events, and binds ribbon controls to the
 * manager's commands and state. NotifyEvent passes GPS fixes to the manager, wraps database export
 * and import with unload and reload calls, and defers manager initialization to startup. New route
 * ids and pan-mode requests from the manager are republished as plugin events.
 */
using System;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.NavisDb.Model;
using WELNEVEL.SystemEx.Localization;
using WELNEVEL.Framework.Rawe.Core;
using Microsoft.Windows.Controls.Ribbon;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.Composition;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using System.Windows.Threading;
using NLog;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    [Export]
    public class PassTrackPlugin : SinglePlugin
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Published to change the map control mode; the auto-pan handler sends it with action
        /// "pan".
        /// </summary>
        private const string PUBLISHED_MESSAGE_MAPCONTROL_MODE = "cz.welnevel.giscore.mapcontrol:mode";
        /// <summary>
        /// Published with a "routeId" entry each time the track manager reports a new route.
        /// </summary>
        private const string PUBLISHED_MESSAGE_NEW_ROUTE = "cz.welnevel.navis.plugins.routing:newRoute";
        /// <summary>
        /// These three names are registered in OnImportsSatisfied and must match the NotifyEvent
        /// switch, because any other name there throws.
        /// </summary>
        private const string GPS_POSITION = "cz.welnevel.navis.plugins.gps:position";
        private const string DB_BACKUP = "WELNEVEL.NAVIS.NavisDB.DataAccess:Backup";
        private const string NAVIS_START = "cz.welnevel.navis:start";

        #region Plugin state

        public override string Title
        {
            get { return ATranslator<TH>.Localise("title"); }
        }
        #endregion

        #region Plugin imports
        [Import]
        private IMapView _mapView;
        [Import] private PassTrackPluginProperties _properties;
        /// <summary>
        /// Created here rather than imported and shared with the track manager; it is replaced
        /// after a database import and disposed in Dispose.
        /// </summary>
        private NavisDAO _dao;
        [Import("cz.welnevel.navis.MainWindowContract")]
        private Window _mainWin;
    
        [Import] private TrackManagerWindow _trackMgrWindow = null;

        #endregion

            
        /// <summary>
        /// Recording is stopped first, while the DAO the manager was given is still open; the field
        /// is then nulled.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _trackMgrWindow.StopRecording();
                _dao.Dispose();
                _dao = null;
            }
        }

        /// <summary>
        /// The DAO, map view and main window are set on the manager before the handlers and event
        /// registrations that use them. Any failure is logged and rethrown, so the host sees it.
        /// </summary>
        public override void OnImportsSatisfied()
        {

            try
            {
                //init something in trackmanager
                _dao = new NavisDAO();
                _trackMgrWindow.Dao = _dao;
                _trackMgrWindow.MapView = _mapView;
                // The as cast gives null instead of throwing when the main window does not
                // implement IMainWindow.
                _trackMgrWindow.MainWindow = _mainWin as IMainWindow;
                _trackMgrWindow.OnAutoPanModeTurnOff += new EventHandler(_trackMgrWindow_OnAutoPanModeTurnOff);
                _trackMgrWindow.OnNewRoute += new NewRouteEventArgsHandler(_trackMgrWindow_OnNewRoute);	
				_eventManager.RegisterEvent(this, GPS_POSITION);
                _eventManager.RegisterEvent(this, DB_BACKUP);
                _eventManager.RegisterEvent(this, NAVIS_START);
                // Any properties change reapplies the track log settings and timers through
                // _properties_Updated.
                _properties.Updated += new EventHandler(_properties_Updated);

            
                //wire commands       
                ((RibbonToggleButton)MenuControl.GetMenuControl(typeof(ActivateTrackRecordCommandBtn)).Control).Command = _trackMgrWindow.ActivateTrackRecordingCommand;
                ((RibbonToggleButton)MenuControl.GetMenuControl(typeof(ActivateTrackRecordCommandBtn)).Control).SetBinding(RibbonToggleButton.ToolTipProperty, new System.Windows.Data.Binding("TrackRecordingTooltip") { Source = _trackMgrWindow, Mode = System.Windows.Data.BindingMode.OneWay });
                ((RibbonToggleButton)MenuControl.GetMenuControl(typeof(ActivateTrackRecordCommandBtn)).Control).SetBinding(RibbonToggleButton.IsEnabledProperty, new System.Windows.Data.Binding("IsTrackEnabled") { Source = _trackMgrWindow, Mode = System.Windows.Data.BindingMode.OneWay });
                ((RibbonToggleButton)MenuControl.GetMenuControl(typeof(ActivateTrackRecordCommandBtn)).Control).SetBinding(RibbonToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsTrackRecording") { Source = _trackMgrWindow, Mode = System.Windows.Data.BindingMode.OneWay });              
                ((RibbonSplitButton)MenuControl.GetMenuControl(typeof(ExportMenuBtn)).Control).Command = _trackMgrWindow.ExportTrackCommand;
                ((ExportMenuBtn)MenuControl.GetMenuControl(typeof(ExportMenuBtn))).ExportAll.Command = _trackMgrWindow.ExportAllTracksCommand;
                ((ExportMenuBtn)MenuControl.GetMenuControl(typeof(ExportMenuBtn))).ExportSelected.Command = _trackMgrWindow.ExportTrackCommand;
                ((RibbonButton)MenuControl.GetMenuControl(typeof(ImportTracksCommandBtn)).Control).Command = _trackMgrWindow.ImportTracksCommand;
                ((RibbonCheckBox)MenuControl.GetMenuControl(typeof(TrackLogLayerVisibilityChbx)).Control).Command = _trackMgrWindow.SetTrackLogLayerVisibilityCommand;
                ((RibbonCheckBox)MenuControl.GetMenuControl(typeof(TrackLogLayerVisibilityChbx)).Control).SetBinding(RibbonCheckBox.IsCheckedProperty, new System.Windows.Data.Binding("Model.RecordingTrack.Visible") { Source = _trackMgrWindow, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger =  System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                               
            }
            catch (Exception ex)
            {
                // Logged with no message text; the bare throw keeps the original stack trace.
                logger.ErrorException(null, ex);
                throw;
            } 
        }
       


        public override void NotifyEvent(IPluginInfo sender, PluginEvent e)
        {
            // A null event is rejected with ArgumentException; a name not handled below throws
            // PluginEventException.
            if (e == null) throw new ArgumentException("PluginEvent can't be null");

            switch (e.Name)
            {
                case GPS_POSITION:
                    
                    // A position is used only when fix, longitude and latitude are all present and
                    // fix is true; otherwise the event is dropped and the manager keeps its
                    // previous values.
                    if (e.Data.ContainsKey("fix") && e.Data.ContainsKey("longitude") && e.Data.ContainsKey("latitude"))
                    {

                        bool gpsfix = (e.Data.ContainsKey("fix")) ? (bool)e.Data["fix"] : false; 

                        if (gpsfix)
                        {
                            // Time is optional and is passed as null when the event has no
                            // "gpstime".
                            _trackMgrWindow.SetGpsTime(e.Data.ContainsKey("gpstime") ? (DateTime?)e.Data["gpstime"]: null);
                            // Course and speed go together: if either key is missing, both are
                            // cleared to null.
                            if (e.Data.ContainsKey("course") && e.Data.ContainsKey("speed"))
                            {
                                //course
                                double cog = (double)e.Data["course"];
                                _trackMgrWindow.SetCOG(cog);
                                //speed
                                double sog = (double)e.Data["speed"];
                                // The speed value passes through SpeedConverter.KnotsToMs, so the
                                // manager gets the converted value, not the raw one.
                                _trackMgrWindow.SetSOG(SpeedConverter.KnotsToMs(sog));
                            }
                            else
                            {
                                _trackMgrWindow.SetCOG(null);
                                _trackMgrWindow.SetSOG(null);
                            }
                            _trackMgrWindow.SetAltitude(e.Data.ContainsKey("altitude") ? (double?)e.Data["altitude"] : null);
                            // The position is set last, after time, course, speed and altitude.
                            // These unboxing casts need the stored values to be boxed doubles; any
                            // other boxed numeric type throws InvalidCastException.
                            _trackMgrWindow.SetGpsCurrentPosition((double)e.Data["longitude"], (double)e.Data["latitude"]); 
                        }

                    }         
                    break;
                case DB_BACKUP:
                    // Both export and import unload first, but only an import disposes and
                    // recreates the DAO; after an export the same DAO is kept. A missing or
                    // unknown action is ignored.
                    if (e.Data.ContainsKey("action"))
                    {
                        switch ((string)e.Data["action"]) 
                        { 
                            case "beforeExport": 
                                _trackMgrWindow.BeforeDbUnload(); 
                                break; 
                            case "afterExport": 
                                _trackMgrWindow.AfterDbLoad(); 
                                break; 
                            case "beforeImport": 
                                _trackMgrWindow.BeforeDbUnload(); 
                                break; 
                            case "afterImport": 
                                // Runs later on the window's dispatcher at Background priority.
                                // The manager's Dao is cleared before disposal so it never holds
                                // the disposed object, then it gets a new DAO before AfterDbLoad.
                                _trackMgrWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { 
                                    _trackMgrWindow.Dao = null; 
                                    _dao.Dispose();
                                    _dao = new NavisDAO(); 
                                    _trackMgrWindow.Dao = _dao;
                                    _trackMgrWindow.AfterDbLoad();
                                })); 
                                break; 
                        } 
                    }
                    break;                
                case NAVIS_START:
                    // Deferred to the window's dispatcher; Init with the current properties runs
                    // before the timers are set.
                    _trackMgrWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        _trackMgrWindow.Init(_properties);
                        _trackMgrWindow.SetTimers();
                    }));
                    break;
                default:
                    throw new PluginEventException("Unhandled event");
            }
        }

        private void _trackMgrWindow_OnNewRoute(object sender, NewRouteEventArgs e)
        {
            // Republishes the manager's route id under the routing new-route event name.
            PluginEvent routeEvent = new PluginEvent(PUBLISHED_MESSAGE_NEW_ROUTE);
            routeEvent.Data.Add("routeId", e.RouteId);
            _eventManager.RaiseEvent(this, routeEvent);
        }
        

        private void _trackMgrWindow_OnAutoPanModeTurnOff(object sender, EventArgs e)
        {
            // Asks the map control to switch to pan mode when the manager turns auto-pan off.
            PluginEvent modeEvent = new PluginEvent(PUBLISHED_MESSAGE_MAPCONTROL_MODE);
            modeEvent.Data.Add("action", "pan");
            _eventManager.RaiseEvent(this, modeEvent);
        }

        /// <summary>
        /// Runs the same SetTimers call as at startup, after the new settings are applied; errors
        /// are logged and rethrown to whoever raised Updated.
        /// </summary>
        private void _properties_Updated(object sender, EventArgs e)
        {
            try
            {
                _trackMgrWindow.ApplyTrackLogSettings(_properties);
                _trackMgrWindow.SetTimers();
            }
            catch (Exception ex)
            {
                logger.ErrorException(null, ex);
                throw;
            }
        }

    }
}
