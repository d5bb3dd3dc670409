/*
 * Manages point shapefiles of GPS tracks and their map layers. There is one read-write layer under
 * a fixed key for the track being recorded, and one read-only layer per logged track, keyed by a
 * prefix plus the track id. AddTrackPoint only has an effect after OpenRecShapeFile has added the
 * recording layer, and logged tracks are shown or hidden through UpdateTrackVisibility. Every
 * layer gets a projection from EPSG 4326 to the map's SRS, and that projection is reassigned
 * whenever the map view raises MapSRSChanged, so MapView must be set before any other member is
 * used. FindClosestTrackPoint turns a map position into a position record read back from these
 * layers.
 */
using Microsoft.Win32;
using NLog;
using NLog.LayoutRenderers.Wrappers;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.NAVIS.Commons.TrueScreenManagement;
using WELNEVEL.NAVIS.Modules.MapModuleAPI;
using WELNEVEL.SystemEx.Extension.StringExtensions;
using WELNEVEL.NAVIS.NavisDb;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.SystemEx;
using WELNEVEL.SystemEx.WPF;
using WELNEVEL.MapSuiteEx;
using WELNEVEL.SystemEx.Localization.XamlMarkupExtension;
using ThinkGeo.MapSuite.Core;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin {
    /// <summary>
    /// Služí na vizualizaci trackLoagu na mape. Jendak je podkladem k načtení znovu do 
    /// aplikace, zadruho dává informaci o trackloagu pro uzivatele.
    /// </summary>
    public class MapVisualizer {

        #region private readOnly members

        /// <summary>
        /// Fixed key of the single recording layer.
        /// </summary>
        private const string REC_TRACK_LAYER_KEY = "WELNEVEL.NAVIS.Plugins.PassTrack.RecLayer";
        /// <summary>
        /// Prefix of the logged-track layer keys. The track id is appended, so track 12 gets the
        /// key ending in TrackLayer12.
        /// </summary>
        private const string TRACK_LAYER_KEY = "WELNEVEL.NAVIS.Plugins.PassTrack.TrackLayer";
        /// <summary>
        /// Pick tolerance in screen pixels. It is converted to a world distance for each query.
        /// </summary>
        private const int SEARCH_TOLERANCE_SCREEN = 4;
        #endregion
        #region private memebers

        private IMapView _mapView;
        #endregion

        #region public members
        public IMapView MapView {
            private get { return _mapView; }
            // The handler is removed before it is added, so setting the same view twice still
            // leaves a single subscription.
            set {
                 _mapView = value;
                _mapView.MapSRSChanged -= MapView_MapSRSChanged;
                _mapView.MapSRSChanged += MapView_MapSRSChanged;
            }
        }


        public bool IsRecTrackVisible { get; private set; }
        public bool IsPassTrackVisible { get; private set; }

        /// <summary>
        /// True while the map action is Custom9 or Custom10.
        /// </summary>
        public bool IsEditingMapAction { get { return _mapView.MapControl.MapAction == MapActionType.Custom10 || _mapView.MapControl.MapAction == MapActionType.Custom9; } }

        #endregion

        #region private readOnly members

        private readonly static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static lock, so nearest-feature queries on the logged-track layers are serialized across
        /// all instances.
        /// </summary>
        private readonly static object _lockObjectQry = new Object();

        #endregion
        #region public methods

        /// <summary>
        /// Přidání bodu do vrstevnice recordování
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="trackId"></param>
        /// <returns></returns>
        public bool AddTrackPoint(GpsPositionRecord pos, int trackId)
        {
            // Returns false when no recording layer is present or when the layer's AddTrackPoint
            // throws. The exception is logged, not rethrown.
            bool result = false;
            if (MapView.FindLayer(REC_TRACK_LAYER_KEY) is PassTrackFeatureLayer trackLayer)
            {
                try
                {
                    result = trackLayer.AddTrackPoint(pos, trackId);
                }
                catch (Exception e)
                { 
                    logger.ErrorException("AddGPSPoint", e);
                }
                finally
                {
                    // The refresh runs in finally, so the recording layer is redrawn even after a
                    // failed add.
                    MapView.Refresh(REC_TRACK_LAYER_KEY); 
                }
            }

            return result;
        }

        /// <summary>
        /// Najde nejblizsi bod na nejakem shape file
        /// </summary>
        /// <param name="queryPos"></param>
        /// <param name="trackId"></param>
        /// <param name="positionRecord"></param>
        public bool FindClosestTrackPoint(PointShape queryPos, out int trackId, out GpsPositionRecord positionRecord)
        {
            // Tries the visible logged-track layers first and stops at the first one that returns
            // any feature. Only if none does is the visible recording layer queried. The result is
            // true only when PosDate and TrackId both parse.
            bool result = false;

              // select the attibutes that we want to retrieve.    
            var attributes =  new string[] { TrackShapeFileColumns.TrackId.ToString(), TrackShapeFileColumns.PosDate.ToString(), TrackShapeFileColumns.Altitude.ToString(), TrackShapeFileColumns.COG.ToString(), TrackShapeFileColumns.SOG.ToString() };

            // Defaults returned when nothing is found: an empty record and trackId -1.
            positionRecord = new GpsPositionRecord();
            trackId=-1;


            // the search radius is calculated using pixel units, therefore the distance between two points can be transformed to world distance. We need this world distance for the query.
            // calculate search radius. in m    
            var searchRadius = ExtentHelper.GetWorldDistanceBetweenTwoScreenPoints(MapView.CurrentExtent, new ScreenPointF(0, 0), new ScreenPointF(SEARCH_TOLERANCE_SCREEN, SEARCH_TOLERANCE_SCREEN), MapView.ScreenWidth, MapView.ScreenHeight, GeographyUnit.Meter, DistanceUnit.Meter);

            // The search radius is the world distance in meters between screen points (0,0) and
            // (4,4), which is the diagonal of a 4-pixel square at the current extent. The radius
            // therefore grows as the map zooms out.
            Collection<Feature> features = null;
            foreach (var sfLyrKey in MapView.FindLayers(TRACK_LAYER_KEY))
            {
                if (MapView.FindLayer(sfLyrKey) is PassTrackFeatureLayer layer && layer.IsVisible)
                {
                    lock (_lockObjectQry)
                    {
                        try
                        {
                            features = layer.GetFeaturesNearestTo(queryPos, searchRadius, attributes);
                            if (features != null && features.Count >= 1)
                            {
                                // Break leaves the foreach, which also releases the lock. The
                                // features from this layer are kept.
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            logger.ErrorException("GetClosestTrackPointContent", e);
                        }
                    }
                }
            }

            if (features == null || features.Count < 1)
            {
                try
                {
                    // Fallback query on the recording layer. It runs outside the lock.
                    if ((MapView.FindLayer(REC_TRACK_LAYER_KEY) is PassTrackFeatureLayer layerRec) && layerRec.IsVisible)
                    {
                        features = layerRec.GetFeaturesNearestTo(queryPos, searchRadius, attributes);
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorException("GetClosestTrackPointContent", e);
                }
            }

            if (features != null && features.Count >= 1)
            {
                // Only the first returned feature is used.
                var nearestFeature = features.FirstOrDefault();  //take first

                long posDateBinary;
                // PosDate is stored as the text of DateTime.ToBinary. The && short-circuits: if
                // PosDate fails to parse, trackId keeps -1; if TrackId fails to parse, TryParse
                // sets it to 0.
                result = (long.TryParse(nearestFeature.ColumnValues[TrackShapeFileColumns.PosDate.ToString()], out posDateBinary) &&
                         int.TryParse(nearestFeature.ColumnValues[TrackShapeFileColumns.TrackId.ToString()], out trackId)
                         );
                if (result)
                {
                    bool res=false;
                    try
                    { 
                        double dvalue;
                        // A value that does not parse becomes null instead of failing the whole
                        // lookup.
                        res = double.TryParse(nearestFeature.ColumnValues[TrackShapeFileColumns.Altitude.ToString()], out dvalue);
                        positionRecord.Altitude = (res ? (double?) dvalue : null) ;

                        res= double.TryParse(nearestFeature.ColumnValues[TrackShapeFileColumns.COG.ToString()],      out dvalue);
                        positionRecord.COG = (res ? (double?)dvalue : null);

                        res=double.TryParse(nearestFeature.ColumnValues[TrackShapeFileColumns.SOG.ToString()],      out dvalue);
                        positionRecord.SOG = res ? (double?)dvalue : null;
                    }
                    catch (Exception e)
                    {
                        // If a column lookup throws, the remaining optional fields stay unset, and
                        // the position is still filled in below.
                        logger.ErrorException("Old shape format", e);
                    }

                    positionRecord.GpsTime = DateTime.FromBinary(posDateBinary);
                        // The stored shape is in the map SRS because of the layer projection.
                        positionRecord.ProjectedPosition = nearestFeature.GetShape() as PointShape;

                        // The shape is projected back to EPSG 4326 to give the WGS 84 coordinate
                        // in GpsCoord.
                        PointShape gpsPosWGS = positionRecord.ProjectedPosition.Project(MapView.MapSRS, 4326);
                        positionRecord.GpsCoord = new Coordinate(gpsPosWGS.X, gpsPosWGS.Y);
                }
            }

            return result;
        }

        #region Shape file operations

        /// <summary>
        /// Any existing files for this id are removed first, then an empty point shapefile is
        /// written with five attribute columns, and its spatial index is built. The method always
        /// returns true.
        /// </summary>
        public bool CreateShapeFile(int id)
        {
            var fileName = GetShapeFileName(id);
            if (File.Exists(fileName))
            {
                DeleteShapeFile(id);
            }

            var columns = new List<DbfColumn>();
            columns.Add(new DbfColumn(TrackShapeFileColumns.TrackId.ToString(), DbfColumnType.Character, 6, 0));
            // Width 20 fits any DateTime.ToBinary value as text: up to 19 digits plus a minus
            // sign.
            columns.Add(new DbfColumn(TrackShapeFileColumns.PosDate.ToString(), DbfColumnType.Character, 20, 0));
            // Numeric width is sizeof(Double), which is 8 characters, with 2 decimals, so fractional
            // values are kept to a hundredth.
            columns.Add(new DbfColumn(TrackShapeFileColumns.Altitude.ToString(), DbfColumnType.Numeric, sizeof(Double),2));
            columns.Add(new DbfColumn(TrackShapeFileColumns.COG.ToString(),      DbfColumnType.Numeric, sizeof(Double),2));
            columns.Add(new DbfColumn(TrackShapeFileColumns.SOG.ToString(),      DbfColumnType.Numeric, sizeof(Double),2));

            ShapeFileFeatureLayer.CreateShapeFile(ShapeFileType.Point, fileName, columns);
            
            // Builds the spatial index for the new file; the index is built right after the
            // shapefile is created.
            ShapeFileFeatureLayer.BuildIndexFile(fileName);

            return true;
        }

        /// <summary>
        /// Returns false without deleting anything when the .dbf cannot be opened exclusively.
        /// Otherwise it deletes every file in the tracks folder that matches the base name with any
        /// extension.
        /// </summary>
        public bool DeleteShapeFile(int id)
        {
            var fileName = GetShapeFileName(id);
            string baseMask = Path.GetDirectoryName(fileName);
            // For id 7 the mask is track_7.*. This matches track_7.shp, .shx, .dbf and the rest,
            // but not track_70.*, because the dot must follow the id.
            string mask = Path.GetFileNameWithoutExtension(fileName) + @".*";
            // Only the .dbf is tested for a lock, as a proxy for the whole file set.
            FileInfo fi = new FileInfo(Path.ChangeExtension(fileName, ".dbf"));

            if (IsFileLocked(fi))
            {
                return false;
            }

            var files = Directory.EnumerateFiles(baseMask, mask);
            foreach (var file in files)
            { 
                File.Delete(file);
            }
            return true;
        }

        /// <summary>
        /// The return value reports whether the recording layer exists. The visibility flag is
        /// updated either way.
        /// </summary>
        public bool UpdateRecShapeFilesVisibility(bool visible)
        {
            bool result = false;
            if (MapView.FindLayer(REC_TRACK_LAYER_KEY) is PassTrackFeatureLayer trackLayer)
            {
                logger.Info("trackLayer " + trackLayer.ToString() + "  fileName=" + trackLayer.ShapePathFileName);
                trackLayer.IsVisible = visible;
                MapView.Refresh(REC_TRACK_LAYER_KEY);
                result = true;
            }
            IsRecTrackVisible = visible;
            return result;
        }

        /// <summary>
        /// Showing a track reuses its layer if one is already on the map; otherwise the shapefile
        /// is opened read-only. Hiding a track removes its layer completely instead of only hiding
        /// it.
        /// </summary>
        public void UpdateTrackVisibility(Track track, SolidColorBrush brushColor, int symbolSize)
        {
            if (track.Visible)
            {
                //visible
                var lyrId = TRACK_LAYER_KEY + track.TrackId;
                // Errors while opening are logged, and IsPassTrackVisible is then left unchanged.
                try
                {
                    if (MapView.FindLayer(lyrId) is PassTrackFeatureLayer shpLayer)
                    {
                        shpLayer.IsVisible = true;
                    }
                    else
                    {
                       OpenLogShapeFile(track, brushColor, symbolSize);
                    }

                    IsPassTrackVisible = true;
                }
                catch (Exception e)
                {
                    logger.ErrorException(null, e);
                }
            }
            else
            {  
                CloseLogShapeFile(track);

                // Stays true while FindLayers still returns any logged-track key.
                IsPassTrackVisible = (MapView.FindLayers(TRACK_LAYER_KEY).FirstOrDefault() != null);
            }
        }

        /// <summary>
        /// Opens the recording shapefile in read-write mode so that points can be appended, styles
        /// it like the logged tracks, and adds it under the fixed recording key. Unlike
        /// OpenLogShapeFile, it does not refresh the map.
        /// </summary>
        public void OpenRecShapeFile(int id, SolidColorBrush brushColor, int symbolSize)
        {
            var fileName = GetShapeFileName(id);
            var trackLayer = new PassTrackFeatureLayer(fileName, ShapeFileReadWriteMode.ReadWrite);

            // Converts the WPF brush color to a map color, channel for channel: A, R, G, B.
            GeoColor geoColor = GeoColor.FromArgb(brushColor.Color.A, brushColor.Color.R, brushColor.Color.G, brushColor.Color.B);

            var pointStyle = new PointStyle(PointSymbolType.Circle, new GeoSolidBrush(geoColor), symbolSize);
            trackLayer.ZoomLevelSet.ZoomLevel01.CustomStyles.Add(pointStyle);
            // One circle style set on ZoomLevel01 and applied until Level20 covers every zoom
            // level from 1 to 20.
            trackLayer.ZoomLevelSet.ZoomLevel01.ApplyUntilZoomLevel = ApplyUntilZoomLevel.Level20;

            trackLayer.IsVisible = true;
            IsRecTrackVisible = true;

            //Set projection
            trackLayer.FeatureSource.Projection = Singleton<CachedProjection>.Instance.GetProjection(4326, MapView.MapSRS);
            // The projection is opened only if it is not already open, because the cached instance
            // may already be in use.
            if (!trackLayer.FeatureSource.Projection.IsOpen) trackLayer.FeatureSource.Projection.Open();

            MapView.AddLayer(REC_TRACK_LAYER_KEY, trackLayer);
        }

        /// <summary>
        /// The layer is detached from the map before its files are closed. The refresh and the flag
        /// reset run even if closing fails.
        /// </summary>
        public void CloseRecShapeFile()
        {
            try
            {
               if (MapView.FindLayer(REC_TRACK_LAYER_KEY) is PassTrackFeatureLayer trackLayer)
                {
                    MapView.RemoveLayer(REC_TRACK_LAYER_KEY);

                    trackLayer.SafeClose();
                }
            }
            catch (Exception e)
            {
                logger.ErrorException(null, e);
            }
            
            MapView.Refresh();
            IsRecTrackVisible = false;
        }

        public void CloseLogShapeFile(Track track)
        {
            var key = TRACK_LAYER_KEY + track.TrackId;
            CloseLayer(key);
            MapView.Refresh();
        }

        /// <summary>
        /// The keys are materialized with ToList before any layer is removed, so the list being
        /// iterated does not change while CloseLayer removes layers.
        /// </summary>
        public void CloseAllShapeFiles()
        {
            //clear the shape files 
            var list = MapView.FindLayers(TRACK_LAYER_KEY).ToList();
            list.ForEach(n => CloseLayer(n));
             
            
            MapView.Refresh();
        }

        public void ChangeLogShapeFileSymbol(Track track, SolidColorBrush brushColor, int symbolSize)
        {
            var lyrId = TRACK_LAYER_KEY + track.TrackId;
            try
            {
                if (MapView.FindLayer(lyrId) is PassTrackFeatureLayer trackLayer)
                { 

                }
            }
            catch (Exception e)
            {
                logger.ErrorException(null, e);
            }
            MapView.Refresh();
         }

        /// <summary>
        /// Resolves to the tracks folder under the application's local user directory, creating the
        /// folder if needed. For example, id 5 gives tracks\track_5.shp.
        /// </summary>
        public string GetShapeFileName(int id)
        {
            string fileLocation = @"$(APPLICATION_USERLOCAL_DIRECTORY)\tracks".EvaluateEnvironmentVariables();
            #region create directory if not exists
            if (!Directory.Exists(fileLocation))
                Directory.CreateDirectory(fileLocation);
            #endregion

            string filename = "track_" + id + ".shp";
            return Path.Combine(fileLocation, filename);
        }

        #endregion

        /// <summary>
        /// Zooms to the track's stored bounding box, which is given in EPSG 4326. It returns true
        /// only if the zoom was issued.
        /// </summary>
        public bool ZoomToTrack(Track track)
        {
            bool result = false;
            // Only MinX and MaxX are checked for null and infinity.
            if (track.MinX !=null && track.MaxX!=null && !float.IsInfinity(track.MinX.Value) && !float.IsInfinity(track.MaxX.Value) )
            {
                try
                {
                    // The rectangle is built as upper-left (MinX, MaxY) and lower-right (MaxX,
                    // MinY).
                    RectangleShape rs = new RectangleShape(track.MinX.Value, track.MaxY.Value, track.MaxX.Value, track.MinY.Value);
                    logger.Debug("ZoomToTrack {0} {1} {2} {3}", track.MinX.Value, track.MaxY.Value, track.MaxX.Value, track.MinY.Value);
                    // Enlarges the box so that the track does not touch the view edges.
                    rs.ScaleUp(20);
                    // A box with no width or height, such as a track whose points share one X, is
                    // skipped, and the method returns false.
                    if (rs.Width > 0 && rs.Height > 0)
                    { 
                        MapView.ZoomTo(rs.Project(4326, MapView.MapSRS), true);
                        result = true;
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorException("ZoomToTrack", e);
                }
            }
            return result;
        }

        #endregion
        #region private methods

        /// <summary>
        /// Removes the layer from the map, then closes it. A key that does not hold a
        /// PassTrackFeatureLayer is ignored, and errors are logged.
        /// </summary>
        private void CloseLayer(string lyrId)
        {
            try
            {
                if (MapView.FindLayer(lyrId) is PassTrackFeatureLayer trackLayer)
                {
                    MapView.RemoveLayer(lyrId);

                    trackLayer.SafeClose();
                }
            }
            catch (Exception e)
            {
                logger.ErrorException(null, e);
            }
        }

        /// <summary>
        /// Opens a logged track read-only, styles it with a circle of the given color and size at
        /// all zoom levels, projects it from EPSG 4326 to the map SRS, and adds it under the prefix
        /// plus the track id.
        /// </summary>
        private void OpenLogShapeFile(Track track, SolidColorBrush brushColor, int symbolSize)
        {
            var fileName = GetShapeFileName(track.TrackId);
            var trackLayer = new PassTrackFeatureLayer(fileName, ShapeFileReadWriteMode.ReadOnly);

            GeoColor geoColor = GeoColor.FromArgb(brushColor.Color.A,brushColor.Color.R,brushColor.Color.G,brushColor.Color.B);

            var pointStyle = new PointStyle(PointSymbolType.Circle, new GeoSolidBrush(geoColor), symbolSize);
            trackLayer.ZoomLevelSet.ZoomLevel01.CustomStyles.Add(pointStyle);
            trackLayer.ZoomLevelSet.ZoomLevel01.ApplyUntilZoomLevel = ApplyUntilZoomLevel.Level20;

            trackLayer.IsVisible = true;
            
            //Set projection
            trackLayer.FeatureSource.Projection = Singleton<CachedProjection>.Instance.GetProjection(4326, MapView.MapSRS);
            if (!trackLayer.FeatureSource.Projection.IsOpen) trackLayer.FeatureSource.Projection.Open();

            MapView.AddLayer(TRACK_LAYER_KEY + track.TrackId, trackLayer);
            MapView.Refresh();
        }

        /// <summary>
        /// Called on every SRS change. It reassigns a 4326-to-current-SRS projection to the
        /// recording layer and to every logged-track layer, but does not refresh the map.
        /// </summary>
        private void UpdateProjection()
        {
            if (MapView.FindLayer(REC_TRACK_LAYER_KEY) is PassTrackFeatureLayer trackLayer)
            {
                //Set projection
                trackLayer.FeatureSource.Projection = Singleton<CachedProjection>.Instance.GetProjection(4326, MapView.MapSRS);
                if (!trackLayer.FeatureSource.Projection.IsOpen) trackLayer.FeatureSource.Projection.Open();
            }

            foreach (var key in MapView.FindLayers(TRACK_LAYER_KEY))
            {
                if (MapView.FindLayer(key) is PassTrackFeatureLayer trackLayerOld)
                { 
                    //Set projection
                    trackLayerOld.FeatureSource.Projection = Singleton<CachedProjection>.Instance.GetProjection(4326, MapView.MapSRS);
                    if (!trackLayerOld.FeatureSource.Projection.IsOpen) trackLayerOld.FeatureSource.Projection.Open();
                }
            }
        }

        /// <summary>
        /// Treats the file as locked if it cannot be opened for read-write with no sharing. Only an
        /// IOException counts as locked.
        /// </summary>
        private bool IsFileLocked(FileInfo file)
        {

            FileStream stream = null;

            try
            {
                // The stream is opened only as a probe and is closed in finally.
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return false;
        }

        #endregion

        #region event handling

        private void MapView_MapSRSChanged(object sender, EventArgs e)
        {
            UpdateProjection();
        }

        #endregion
    }
}
