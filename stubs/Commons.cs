// Stand-in for the host program's common controls library (WELNEVEL.NAVIS.Commons and the map
// module's API), written from the plug-in's calls: the map view's and main window's contracts,
// the control manager's contract and the value converters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using ThinkGeo.MapSuite.Core;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.NAVIS.Modules.MapModuleAPI;

namespace WELNEVEL.NAVIS.Modules.MapModuleAPI
{
    public enum MapActionType
    {
        None,
        Custom9,
        Custom10
    }

    /// <summary>
    /// The map's interaction state.
    /// </summary>
    public class MapControl
    {
        public MapActionType MapAction { get; set; }
    }
}

namespace WELNEVEL.NAVIS.Commons
{
    /// <summary>
    /// The host's map: its layers by key, its spatial reference and its view.
    /// </summary>
    public interface IMapView
    {
        int MapSRS { get; }

        event EventHandler MapSRSChanged;

        MapControl MapControl { get; }

        Layer FindLayer(string key);

        /// <summary>
        /// The keys that start with keyPrefix.
        /// </summary>
        IEnumerable<string> FindLayers(string keyPrefix);

        void AddLayer(string key, Layer layer);

        void RemoveLayer(string key);

        void Refresh();

        void Refresh(string key);

        RectangleShape CurrentExtent { get; }

        float ScreenWidth { get; }

        float ScreenHeight { get; }

        void ZoomTo(RectangleShape extent, bool refresh);

        /// <summary>
        /// The mouse position in WGS84 degrees.
        /// </summary>
        double MouseWgsX { get; }

        double MouseWgsY { get; }
    }

    /// <summary>
    /// The host's busy indicator, set from worker threads.
    /// </summary>
    public interface IMainWindow
    {
        bool IsBusy { get; set; }

        bool IsBusyCancelEnabled { get; set; }

        bool IsBusyCanceled { get; set; }

        double BusyProgressValue { get; set; }
    }

    /// <summary>
    /// Shows a speed in m/s as knots.
    /// </summary>
    public class SpeedConverter : IValueConverter
    {
        public static double KnotsToMs(double knots)
        {
            return knots * 1852.0 / 3600.0;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? string.Empty : string.Format("{0:F1} kn", (double)value / KnotsToMs(1.0));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shows a course in degrees.
    /// </summary>
    public class CourseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? string.Empty : string.Format("{0:F0}°", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class LatitudeConverter
    {
        public static string ConvertToString(double latitude)
        {
            return DegreesToString(latitude, latitude < 0 ? 'S' : 'N');
        }

        /// <summary>
        /// Degrees and decimal minutes with the hemisphere letter, as 49°30.000' N.
        /// </summary>
        internal static string DegreesToString(double value, char hemisphere)
        {
            double abs = Math.Abs(value);
            int degrees = (int)abs;
            return string.Format("{0}°{1:00.000}' {2}", degrees, (abs - degrees) * 60.0, hemisphere);
        }
    }

    public class LongitudeConverter
    {
        public static string ConvertToString(double longitude)
        {
            return LatitudeConverter.DegreesToString(longitude, longitude < 0 ? 'W' : 'E');
        }
    }

    public class DistanceConverter
    {
        /// <summary>
        /// Metres to nautical miles.
        /// </summary>
        public static double MetersToMiles(double meters)
        {
            return meters / 1852.0;
        }
    }
}

namespace WELNEVEL.NAVIS.Commons.TrueScreenManagement
{
    /// <summary>
    /// Shows and hides plug-in windows. The host implements it.
    /// </summary>
    public interface IControlManager
    {
        void ChangeWindowVisibility(IPluginWindow window, bool floating);
    }
}
