/*
 * Holds the list of tracks read through the data access object, an optional day-based date filter,
 * and the state of the track being recorded. StartTrack resumes or creates the recording Track and
 * opens its shape file through MapVisualizer. SetCurrentGpsPosition fills the shared GPS record,
 * AddGPSPoint stores that record and updates the track's statistics, and EndTrack closes the
 * recording. PluginProperties must be set before StartTrack or EndTrack is called, and AllTracks
 * must be filled (through Refresh) before StartTrack creates a track or DeleteTrack runs.
 * AddGPSPoint needs a recording track, so StartTrack must come first.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.SystemEx;
using WELNEVEL.NAVIS.Commons;

using PluginConfiguration = WELNEVEL.NAVIS.Plugins.PassTrackPlugin.Properties.Settings;
using ThinkGeo.MapSuite.Core;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using NLog;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    public class PassTrackModel : INotifyPropertyChanged
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private NavisDAO _dao;
        private ObservableCollection<Track> _allTracks;
        private Track _currentTrack;
        private MapVisualizer _mapVisualizer;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Both filter bounds start at the time of construction and matter only while
        /// IsDateFilterActive is true.
        /// </summary>
        private DateTime _dateFromFilter = DateTime.Now;
        private DateTime _dateToFilter = DateTime.Now;
        private bool _isDateFilterActive = false;

        private DateTime _lastGpsPointTime;

        /// <summary>
        /// One record is reused for the whole session: SetCurrentGpsPosition overwrites its
        /// coordinates in place, and the previous coordinate survives between fixes.
        /// </summary>
        private GpsPositionRecord _currentGpsPosition = new GpsPositionRecord();
        private Track _recordingTrack = null;
        private PassTrackPluginProperties _pluginProperties;

        public PassTrackModel(MapVisualizer mapVisualizer, NavisDAO dao)
        {
            _mapVisualizer = mapVisualizer;

            _dao = dao;

            // DateTime.MinValue means that no point has been stored yet in the current recording.
            // StartTrack sets it again, and AddGPSPoint replaces it with the time of each stored
            // point.
            this.LastGpsPointTime = DateTime.MinValue;
        }

        public DateTime LastGpsPointTime
        {
            get { return _lastGpsPointTime; }
            private set
            {
                _lastGpsPointTime = value;
            }
        }

        public Track RecordingTrack
        {
            get
            {
                return _recordingTrack;
            }
            private set
            {
                _recordingTrack = value;
                PropertyChanged.Raise(() => RecordingTrack);
            }
        }

        public bool HasPreviousGPSCoord
        {
            get { return _currentGpsPosition.PreviousGPSCoord != null; }
        }

        public GpsPositionRecord CurrentGpsPosition
        {
            get
            {
                return _currentGpsPosition;
            }
            // Replacing the record raises no change notification. HasPreviousGPSCoord then reads
            // the new record.
            set
            {
                _currentGpsPosition = value;
            }
        }

        public ObservableCollection<Track> AllTracks
        {
            get
            {
                return _allTracks;
            }
            set
            {
                _allTracks = value;
                PropertyChanged.Raise(() => AllTracks);
            }
        }

        public Track CurrentTrack
        {
            get
            {
                return _currentTrack;
            }
            set
            {
                _currentTrack = value;
                PropertyChanged.Raise(() => CurrentTrack);
            }
        }

        public bool IsDateFilterActive
        {
            get
            {
                return _isDateFilterActive;
            }
            set
            {
                // Notification is raised only on a real change, so assigning the same value again
                // does nothing.
                if (_isDateFilterActive != value)
                {
                    _isDateFilterActive = value;
                    PropertyChanged.Raise(() => IsDateFilterActive);
                }
            }
        }

        public bool IsRecordingReady
        {
            get
            {
                return (RecordingTrack != null);
            }
        }

        public DateTime DateFromFilter
        {
            get
            {
                return _dateFromFilter;
            }
            set
            {
                if (_dateFromFilter != value)
                {
                    _dateFromFilter = value;
                    PropertyChanged.Raise(() => DateFromFilter);
                }
            }
        }

        public DateTime DateToFilter
        {
            get
            {
                return _dateToFilter;
            }
            set
            {
                if (_dateToFilter != value)
                {
                    _dateToFilter = value;
                    PropertyChanged.Raise(() => DateToFilter);
                }
            }
        }

        public PassTrackPluginProperties PluginProperties { get => _pluginProperties; set => _pluginProperties = value; }
        public MapVisualizer MapVisualizer { get => _mapVisualizer; set => _mapVisualizer = value; }

        /// <summary>
        /// With the filter on, both bounds are cut to midnight and the upper bound moves one day
        /// later. For example, From at 15:30 on day D becomes 00:00 on D, and To at 09:00 on day E
        /// becomes 00:00 on E+1, so the range covers the whole of day E.
        /// </summary>
        private ObservableCollection<Track> GetAllTracks()
        {
            if (IsDateFilterActive)
            {
                var dateFrom = new DateTime(DateFromFilter.Year, DateFromFilter.Month, DateFromFilter.Day);
                var dateTo = new DateTime(DateToFilter.Year, DateToFilter.Month, DateToFilter.Day).AddDays(1);

                return _dao.GetTracks(dateFrom, dateTo);
            }
            else
            {
                return _dao.GetTracks();
            }
        }

        /// <summary>
        /// Keeps the raw longitude and latitude as GpsCoord and projects a copy in place from SRS
        /// 4326 to mapSrs. Longitude is passed as x and latitude as y. PreviousGPSCoord is left
        /// untouched.
        /// </summary>
        public void SetCurrentGpsPosition(double lon, double lat, int mapSrs)
        {
            _currentGpsPosition.GpsCoord = new WELNEVEL.SystemEx.Coordinate(lon, lat);
            _currentGpsPosition.ProjectedPosition = new ThinkGeo.MapSuite.Core.PointShape(lon, lat);
            _currentGpsPosition.ProjectedPosition.ProjectMe(4326, mapSrs);
        }

        /// <summary>
        /// distTraveled comes from the caller and is not computed here. The statistics, the
        /// previous coordinate and the saved data change only when MapVisualizer reports that the
        /// point was stored. After a failure, the next distance is still measured from the last
        /// stored point.
        /// </summary>
        public void AddGPSPoint(float distTraveled)
        {
            if (_mapVisualizer.AddTrackPoint(_currentGpsPosition, RecordingTrack.TrackId))
            {
                // Average speed is the distance already recorded, converted with
                // DistanceConverter.MetersToMiles, divided by the hours since StartDate. It is
                // worked out before this step's distance is added. For example, a converted
                // distance of 3 after 1.5 hours gives 2.
                RecordingTrack.AverageSpeed = (RecordingTrack.DistanceTraveled.HasValue ? (float)DistanceConverter.MetersToMiles(RecordingTrack.DistanceTraveled.Value) : 0f)
                    / (RecordingTrack.StartDate.HasValue ? (float)DateTime.Now.Subtract(RecordingTrack.StartDate.Value).TotalSeconds / 3600f : 0f);
                // Tracks created in StartTrack begin with DistanceTraveled 0 and PntCount 0, so
                // these sums build up from zero.
                RecordingTrack.DistanceTraveled += distTraveled;
                RecordingTrack.PntCount += 1;

                LastGpsPointTime = DateTime.Now;

                double lon = _currentGpsPosition.GpsCoord.Longitude;
                double lat = _currentGpsPosition.GpsCoord.Latitude;

                // The bounding box is kept in raw longitude and latitude, cast to Single. A new
                // track starts with the max values at Single.MinValue and the min values at
                // Single.MaxValue, so the first point sets all four. For example, longitude 10.5
                // becomes both MaxX and MinX.
                if (lon > RecordingTrack.MaxX)
                    RecordingTrack.MaxX = (Single)lon;

                if (lat > RecordingTrack.MaxY)
                    RecordingTrack.MaxY = (Single)lat;

                if (lon < RecordingTrack.MinX)
                    RecordingTrack.MinX = (Single)lon;

                if (lat < RecordingTrack.MinY)
                    RecordingTrack.MinY = (Single)lat;

                // The previous coordinate moves forward only after a successful store, so the next
                // distance is measured from this point.
                _currentGpsPosition.SetPreviousGPSCoord();

                _dao.SaveChanges();
            }
        }

        /// <summary>
        /// Clearing RecordingTrack first raises a change notification. When not forced and
        /// auto-continue is on, the track with the stored id is resumed. With no stored id, the
        /// last track is resumed and its id is remembered. If either lookup returns null, a new
        /// track is created.
        /// </summary>
        public void StartTrack(bool forceNewTrack)
        {
            RecordingTrack = null;

            if (!forceNewTrack && this.PluginProperties.TrackAutoContinue)
            {
                if (this.PluginProperties.RecordingTrackId != null)
                {
                    RecordingTrack = _dao.FindTrackById(this.PluginProperties.RecordingTrackId.Value);
                }
                else
                {
                    RecordingTrack = _dao.FindLastTrack();

                    if (RecordingTrack != null)
                        this.PluginProperties.RecordingTrackId = RecordingTrack.TrackId;
                }
            }

            if (RecordingTrack == null)
            {
                RecordingTrack = new Track()
                {
                    StartDate = DateTime.Now,
                    AverageSpeed = 0,
                    DistanceTraveled = 0,
                    Visible = true,
                    PntCount = 0,
                    MaxX = Single.MinValue,
                    MaxY = Single.MinValue,
                    MinX = Single.MaxValue,
                    MinY = Single.MaxValue,
                    Name = ""
                };
                // The TrackId read after this call is stored in the settings and names the new
                // shape file.
                _dao.AddTrack(RecordingTrack, true);
                this.AllTracks.Add(RecordingTrack);

                this.PluginProperties.RecordingTrackId = RecordingTrack.TrackId;

                _mapVisualizer.CreateShapeFile(RecordingTrack.TrackId);
            }

            // Clearing the previous coordinate keeps the first point of a resumed or new track
            // from being measured against a position from before the break.
            _currentGpsPosition.ClearPreviousGPSCoord();
            this.LastGpsPointTime = DateTime.MinValue;

            RecordingTrack.Active = true;

            RecordingTrack.Visible = true;

            // The recording shape file is opened with the symbol colour and size taken from the
            // plugin properties.
            _mapVisualizer.OpenRecShapeFile(RecordingTrack.TrackId, this.PluginProperties.TrackRecSymbolColor, this.PluginProperties.TrackSymbolSize);

            _dao.SaveChanges();
        }

        /// <summary>
        /// Does nothing when no track is recording. The shape file is closed before any deletion.
        /// An empty track is deleted only when auto-continue is off; with auto-continue on it is
        /// kept, so StartTrack can resume it.
        /// </summary>
        public void EndTrack()
        {
            if (!IsRecordingReady)
                return;

            RecordingTrack.EndDate = DateTime.Now;

            RecordingTrack.Active = false;

            RecordingTrack.Visible = false;

            _mapVisualizer.CloseRecShapeFile();

            if (!this.PluginProperties.TrackAutoContinue && RecordingTrack.PntCount == 0)
            {
                this.DeleteTrack(RecordingTrack);
            }

            // Saves EndDate and the cleared flags for a track that was kept. DeleteTrack has
            // already saved its own removal.
            _dao.SaveChanges();

            // Cleared last, so DeleteTrack above still receives the track.
            RecordingTrack = null;
        }

        /// <summary>
        /// Removes the track's shape file, then its database row (saved at once), then its entry in
        /// AllTracks.
        /// </summary>
        public void DeleteTrack(Track track)
        {
            _mapVisualizer.DeleteShapeFile(track.TrackId);
            _dao.Context.Tracks.Remove(track);
            _dao.SaveChanges();

            this.AllTracks.Remove(track);
        }

        public Track FindTrackById(int id)
        {
            return _dao.FindTrackById(id);
        }

        /// <summary>
        /// Replaces the whole collection, which raises AllTracks, and applies the current date
        /// filter.
        /// </summary>
        public void Refresh()
        {
            AllTracks = GetAllTracks();
        }

        /// <summary>
        /// Writes one point straight into the track's shape file through a new layer, with a cached
        /// projection from 4326 to mapSRS on its feature source. The layer is opened, the point is
        /// added in a transaction, and the transaction is committed and the layer closed in the
        /// finally block. Returns false if the add or the commit and close throws.
        /// </summary>
        public bool AddTrackPoint(GpsPositionRecord pos, int trackId, int mapSRS)
        {
            bool retVal = false;

            string shapeFileName = _mapVisualizer.GetShapeFileName(trackId);

            var shapeFileFeatLayer = new ShapeFileFeatureLayer(shapeFileName, ShapeFileReadWriteMode.ReadWrite);
            if (shapeFileFeatLayer != null)
            {

                try
                {
                    shapeFileFeatLayer.FeatureSource.Projection = Singleton<CachedProjection>.Instance.GetProjection(4326, mapSRS);
                    if (!shapeFileFeatLayer.FeatureSource.Projection.IsOpen)
                        shapeFileFeatLayer.FeatureSource.Projection.Open();

                    if (!shapeFileFeatLayer.IsOpen)
                        shapeFileFeatLayer.Open();

                    // A new transaction is started only when none is open yet.
                    if (!shapeFileFeatLayer.FeatureSource.IsInTransaction)
                        shapeFileFeatLayer.FeatureSource.BeginTransaction();

                    var arguments = new Dictionary<string, string>();
                    arguments.Add(TrackShapeFileColumns.TrackId.ToString(), trackId.ToString());
                    if (pos.GpsTime.HasValue)
                        arguments.Add(TrackShapeFileColumns.PosDate.ToString(), pos.GpsTime.Value.ToBinary().ToString());

                    if (pos.Altitude.HasValue)
                        arguments.Add(TrackShapeFileColumns.Altitude.ToString(), pos.Altitude.ToString());

                    if (pos.COG.HasValue)
                        arguments.Add(TrackShapeFileColumns.COG.ToString(), pos.COG.ToString());

                    if (pos.SOG.HasValue)
                        arguments.Add(TrackShapeFileColumns.SOG.ToString(), pos.SOG.ToString());

                    shapeFileFeatLayer.FeatureSource.AddFeature(pos.ProjectedPosition, arguments);
                    retVal = true;
                }
                catch (Exception ex)
                {
                    logger.ErrorException("AddGPSPoint", ex);
                }
                finally
                {
                    try
                    {
                        // Commits and closes only when the feature source was opened. If opening
                        // failed, nothing is committed and retVal stays false.
                        if (shapeFileFeatLayer.FeatureSource.IsOpen)
                        {
                            if (shapeFileFeatLayer.FeatureSource.IsInTransaction)
                            {
                                shapeFileFeatLayer.FeatureSource.CommitTransaction();
                            }
                            shapeFileFeatLayer.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.ErrorException("", ex);
                        retVal = false;
                    }
                }
            }

            return retVal;
        }
    }
}
