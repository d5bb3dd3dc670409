/*
 * The tests drive MapVisualizer against TestMapView inside a fresh temporary folder, deleted
 * afterwards. Fixes are built in WGS84 degrees and projected to 3857 for the map. The helpers open
 * track layers whose projection runs from 4326 to the map's SRS, write points through
 * PassTrackFeatureLayer.AddTrackPoint, and read them back unprojected through a read-only
 * ShapeFileFeatureLayer. The recording layer is registered under REC_TRACK_LAYER_KEY, and a saved
 * track's layer under TRACK_LAYER_KEY followed by its id. The cases cover storing a point, the
 * closest-point search radius, deleting files, zooming, and the recording layer's visibility.
 */
using System;
using System.IO;
using System.Linq;
using ThinkGeo.MapSuite.Core;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.SystemEx;
using Xunit;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin.Tests
{
    /// <summary>
    /// The track files and their layers on the map, through MapVisualizer. Each test has its own
    /// APPLICATION_USERLOCAL_DIRECTORY.
    /// </summary>
    public class MapVisualizerTests : IDisposable
    {
        private const string REC_TRACK_LAYER_KEY = "WELNEVEL.NAVIS.Plugins.PassTrack.RecLayer";
        private const string TRACK_LAYER_KEY = "WELNEVEL.NAVIS.Plugins.PassTrack.TrackLayer";

        /// <summary>
        /// A fixed UTC time lets PosDate be compared with Time.ToBinary() and GpsTime be compared
        /// exactly after reading back.
        /// </summary>
        private static readonly DateTime Time = new DateTime(2026, 5, 1, 10, 30, 0, DateTimeKind.Utc);

        /// <summary>
        /// A random name under the temp folder keeps each test's files apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly TestMapView _map = new TestMapView();
        private readonly MapVisualizer _visualizer = new MapVisualizer();

        public MapVisualizerTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("APPLICATION_USERLOCAL_DIRECTORY", _folder);
            _visualizer.MapView = _map;
        }

        public void Dispose()
        {
            // Without MONO_IOMAP the track folder "<folder>\tracks" stands beside the folder.
            foreach (string folder in new[] { _folder, _folder + @"\tracks" }.Where(Directory.Exists))
            {
                // The delete is recursive, so the track files go with the folder. The Where filter
                // keeps Delete from throwing on a folder that was never made.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RecordedPointIsStoredInWgs84WithItsValues()
        {
            // The test registers the recording layer itself, ReadWrite on track 7's files, before
            // the visualizer is asked to add a point.
            Assert.True(_visualizer.CreateShapeFile(7));
            Assert.Empty(ReadTrack(7));
            _map.AddLayer(REC_TRACK_LAYER_KEY, NewLayer(7, ShapeFileReadWriteMode.ReadWrite));

            Assert.True(_visualizer.AddTrackPoint(Position(14.5, 50.1), 7));

            // The fix went in projected to 3857. Getting 14.5 and 50.1 back to six places shows
            // the layer stored it converted back to 4326.
            Feature stored = ReadTrack(7).Single();
            var point = (PointShape)stored.GetShape();
            Assert.Equal(14.5, point.X, 6);
            Assert.Equal(50.1, point.Y, 6);
            // Column values are text: the id, the time as the ToBinary value, and the altitude,
            // course and speed written as whole numbers.
            Assert.Equal("7", stored.ColumnValues["TrackId"]);
            Assert.Equal(Time.ToBinary().ToString(), stored.ColumnValues["PosDate"]);
            Assert.Equal("230", stored.ColumnValues["Altitude"]);
            Assert.Equal("90", stored.ColumnValues["COG"]);
            Assert.Equal("5", stored.ColumnValues["SOG"]);
            Assert.Contains(REC_TRACK_LAYER_KEY, _map.Refreshed);

            // A track whose files are missing takes no point, and the layer says so.
            Assert.False(NewLayer(8, ShapeFileReadWriteMode.ReadWrite).AddTrackPoint(Position(14.5, 50.1), 8));
        }

        [Fact]
        public void ClosestTrackPointIsFoundWithinTheSearchRadiusOnly()
        {
            StoreTrack(3, Position(14.5, 50.1), Position(14.6, 50.2));
            _map.AddLayer(TRACK_LAYER_KEY + 3, NewLayer(3, ShapeFileReadWriteMode.ReadOnly));
            // The search point is the track's first point in map metres, moved 20 m east, well
            // inside the radius.
            PointShape near = new PointShape(14.5, 50.1).Project(4326, 3857);
            near.X += 20;

            int trackId;
            GpsPositionRecord record;
            Assert.True(_visualizer.FindClosestTrackPoint(near, out trackId, out record));
            Assert.Equal(3, trackId);
            Assert.Equal(Time, record.GpsTime);
            Assert.Equal(230, record.Altitude);
            Assert.Equal(90, record.COG);
            Assert.Equal(5, record.SOG);
            Assert.Equal(14.5, record.GpsCoord.Longitude, 6);
            Assert.Equal(50.1, record.GpsCoord.Latitude, 6);

            // 4 pixels of 10 m each way make a radius of about 57 m.
            near.X += 50;
            // The search point now lies 70 m east of the first point, beyond the roughly 57 m
            // radius (√2 × 40 ≈ 56.6). The second point is kilometres away. A miss must set
            // trackId to -1.
            Assert.False(_visualizer.FindClosestTrackPoint(near, out trackId, out record));
            Assert.Equal(-1, trackId);
        }

        [Fact]
        public void DeleteShapeFileRemovesEveryFileOfTheTrack()
        {
            StoreTrack(3, Position(14.5, 50.1));

            Assert.True(_visualizer.DeleteShapeFile(3));
            // No file with the track's base name may remain, whatever its extension.
            Assert.Empty(TrackFiles(3));
        }

        [Fact]
        public void DeleteShapeFileKeepsTheFilesWhileTheDbfIsOpen()
        {
            _visualizer.CreateShapeFile(4);
            // The number of files that CreateShapeFile made is recorded so it can be compared
            // after the failed delete.
            int count = TrackFiles(4).Length;

            // The .dbf is held open with FileShare.Read and without Delete sharing, so it cannot
            // be deleted while open. DeleteShapeFile must return false, and the count afterwards
            // shows that no file of the set was removed.
            using (File.Open(Path.ChangeExtension(_visualizer.GetShapeFileName(4), ".dbf"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.False(_visualizer.DeleteShapeFile(4));
            }
            Assert.Equal(count, TrackFiles(4).Length);
        }

        [Fact]
        public void ZoomToTrackZoomsToTheEnlargedBoundsInMapCoordinates()
        {
            var track = new Track { MinX = 14f, MaxX = 15f, MinY = 50f, MaxY = 51f };

            Assert.True(_visualizer.ZoomToTrack(track));

            // Each side moves out by 0.1°, turning each 1° span into 1.2°, and the result is then
            // projected. Growing after projection would give other Y values, because Mercator
            // stretches latitude unevenly, so the check to whole metres fixes the order.
            RectangleShape expected = new RectangleShape(13.9, 51.1, 15.1, 49.9).Project(4326, 3857);
            Assert.Equal(expected.UpperLeftPoint.X, _map.ZoomedTo.UpperLeftPoint.X, 0);
            Assert.Equal(expected.UpperLeftPoint.Y, _map.ZoomedTo.UpperLeftPoint.Y, 0);
            Assert.Equal(expected.LowerRightPoint.X, _map.ZoomedTo.LowerRightPoint.X, 0);
            Assert.Equal(expected.LowerRightPoint.Y, _map.ZoomedTo.LowerRightPoint.Y, 0);
        }

        [Fact]
        public void ZoomToTrackOfOnePointDoesNotZoom()
        {
            var track = new Track { MinX = 14f, MaxX = 14f, MinY = 50f, MaxY = 50f };

            // Bounds of zero width and height must give false and leave the map unzoomed.
            Assert.False(_visualizer.ZoomToTrack(track));
            Assert.Null(_map.ZoomedTo);
        }

        [Fact]
        public void HidingTheRecordingLayerHidesItAndClearsTheFlag()
        {
            _visualizer.CreateShapeFile(7);
            PassTrackFeatureLayer layer = NewLayer(7, ShapeFileReadWriteMode.ReadWrite);
            _map.AddLayer(REC_TRACK_LAYER_KEY, layer);

            // Hiding must return true, hide the layer and clear the visualizer's flag.
            Assert.True(_visualizer.UpdateRecShapeFilesVisibility(false));
            Assert.False(layer.IsVisible);
            Assert.False(_visualizer.IsRecTrackVisible);
        }

        [Fact]
        public void RecordingLayerVisibilityWithoutTheLayerStillSetsTheFlag()
        {
            // With no recording layer on the map the call returns false, but the flag still takes
            // the new value.
            Assert.False(_visualizer.UpdateRecShapeFilesVisibility(true));
            Assert.True(_visualizer.IsRecTrackVisible);
        }

        /// <summary>
        /// A fix as the plug-in takes it: WGS84 degrees, projected to the map as PassTrackModel does.
        /// </summary>
        private static GpsPositionRecord Position(double lon, double lat)
        {
            var position = new GpsPositionRecord
            {
                GpsCoord = new Coordinate(lon, lat),
                ProjectedPosition = new PointShape(lon, lat),
                GpsTime = Time,
                Altitude = 230,
                COG = 90,
                SOG = 5
            };
            // ProjectMe converts ProjectedPosition to map metres in place, while GpsCoord keeps
            // the degrees.
            position.ProjectedPosition.ProjectMe(4326, 3857);
            return position;
        }

        /// <summary>
        /// A track layer with the projection that MapVisualizer's open methods set.
        /// </summary>
        private PassTrackFeatureLayer NewLayer(int trackId, ShapeFileReadWriteMode mode)
        {
            var layer = new PassTrackFeatureLayer(_visualizer.GetShapeFileName(trackId), mode);
            // The projection comes from the shared CachedProjection and runs from 4326 stored to
            // the map's SRS. It is opened before any point is converted through it.
            layer.FeatureSource.Projection = Singleton<CachedProjection>.Instance.GetProjection(4326, _map.MapSRS);
            layer.FeatureSource.Projection.Open();
            return layer;
        }

        private void StoreTrack(int trackId, params GpsPositionRecord[] positions)
        {
            _visualizer.CreateShapeFile(trackId);
            PassTrackFeatureLayer layer = NewLayer(trackId, ShapeFileReadWriteMode.ReadWrite);
            foreach (GpsPositionRecord position in positions)
            {
                Assert.True(layer.AddTrackPoint(position, trackId));
            }
        }

        private Feature[] ReadTrack(int trackId)
        {
            // A plain layer without a projection returns the shapes as stored, in WGS84. It is
            // closed in finally so no file stays open for DeleteShapeFile or Dispose.
            var layer = new ShapeFileFeatureLayer(_visualizer.GetShapeFileName(trackId), ShapeFileReadWriteMode.ReadOnly);
            layer.Open();
            try
            {
                return layer.FeatureSource.GetAllFeatures(ReturningColumnsType.AllColumns).ToArray();
            }
            finally
            {
                layer.Close();
            }
        }

        private string[] TrackFiles(int trackId)
        {
            string fileName = _visualizer.GetShapeFileName(trackId);
            // The search matches every file of the set, meaning the base name with any extension.
            return Directory.GetFiles(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".*");
        }
    }
}
