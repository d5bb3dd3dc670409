using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using NetTopologySuite.Geometries;
using NetTopologySuite.Simplify;
using ThinkGeo.MapSuite.Core;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using WELNEVEL.SystemEx.Localization;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    /// <summary>
    /// Makes a route from a track's points, dropping points with Douglas-Peucker at the chosen
    /// tolerance. The track's shape file is stored in WGS84.
    /// </summary>
    public partial class ConvertTrackToRouteWindow : Window
    {
        /// <summary>
        /// Metres in one degree, to turn the tolerance into degrees.
        /// </summary>
        private const double METERS_PER_DEGREE = 111320.0;

        private readonly NavisDAO _dao;

        public ConvertTrackToRouteWindow(NavisDAO dao)
        {
            InitializeComponent();

            _dao = dao;
            Title = ATranslator<TH>.Localise(TH.CONVERT_TRACK_TO_ROUTE_WIN_TITLE);
            NameLabel.Text = ATranslator<TH>.Localise(TH.C_NAME);
            ToleranceLabel.Text = ATranslator<TH>.Localise(TH.C_TOLERANCE);
            ConvertButton.Content = ATranslator<TH>.Localise(TH.C_CONVERT);
            CancelButton.Content = ATranslator<TH>.Localise(TH.C_CANCEL);
        }

        public string RouteName
        {
            get { return RouteNameTextBox.Text; }
            set { RouteNameTextBox.Text = value; }
        }

        public string ShapeFileName { get; set; }

        /// <summary>
        /// The id of the route made, once the dialog has returned true.
        /// </summary>
        public int RouteId { get; private set; }

        private void ConvertButton_Click(object sender, RoutedEventArgs e)
        {
            var layer = new ShapeFileFeatureLayer(ShapeFileName, ShapeFileReadWriteMode.ReadOnly);
            Collection<Feature> features;
            layer.Open();
            try
            {
                features = layer.FeatureSource.GetAllFeatures(ReturningColumnsType.NoColumns);
            }
            finally
            {
                layer.Close();
            }

            Coordinate[] points = features.Select(f => f.GetShape()).OfType<PointShape>().Select(p => new Coordinate(p.X, p.Y)).ToArray();
            // A line needs two points; fewer are kept as they are.
            Coordinate[] kept = points.Length < 2 ? points
                : DouglasPeuckerSimplifier.Simplify(new LineString(points), ToleranceSlider.Value / METERS_PER_DEGREE).Coordinates;

            var route = new Route { Name = RouteName };
            route.Waypoints.AddRange(kept.Select(c => new Waypoint { X = c.X, Y = c.Y }));
            _dao.AddRoute(route, true);
            RouteId = route.RouteId;

            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
