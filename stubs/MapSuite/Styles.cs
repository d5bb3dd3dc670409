// Stand-in for the map library (ThinkGeo.MapSuite.Core): style holders that only keep what they are
// given, and the drawing types that the signatures name. Drawing is the renderer's and is not
// rebuilt.
using System.Collections.ObjectModel;

namespace ThinkGeo.MapSuite.Core
{
    public enum PointSymbolType
    {
        /// <summary>
        /// Only Circle here; the library also has Square, Triangle and more.
        /// </summary>
        Circle
    }

    public enum ApplyUntilZoomLevel
    {
        None,
        /// <summary>
        /// Only two members here; the library also has Level01 to Level19.
        /// </summary>
        Level20
    }

    public struct GeoColor
    {
        public byte Alpha { get; private set; }

        public byte Red { get; private set; }

        public byte Green { get; private set; }

        public byte Blue { get; private set; }

        public static GeoColor FromArgb(byte alpha, byte red, byte green, byte blue)
        {
            return new GeoColor { Alpha = alpha, Red = red, Green = green, Blue = blue };
        }
    }

    public class GeoSolidBrush
    {
        public GeoSolidBrush(GeoColor color)
        {
            Color = color;
        }

        public GeoColor Color { get; private set; }
    }

    public class Style
    {
    }

    public class PointStyle : Style
    {
        public PointStyle(PointSymbolType symbolType, GeoSolidBrush symbolSolidBrush, int symbolSize)
        {
            SymbolType = symbolType;
            SymbolSolidBrush = symbolSolidBrush;
            SymbolSize = symbolSize;
        }

        public PointSymbolType SymbolType { get; private set; }

        public GeoSolidBrush SymbolSolidBrush { get; private set; }

        public int SymbolSize { get; private set; }
    }

    public class ZoomLevel
    {
        public ZoomLevel()
        {
            CustomStyles = new Collection<Style>();
        }

        public Collection<Style> CustomStyles { get; private set; }

        public ApplyUntilZoomLevel ApplyUntilZoomLevel { get; set; }
    }

    public class ZoomLevelSet
    {
        public ZoomLevelSet()
        {
            ZoomLevel01 = new ZoomLevel();
        }

        /// <summary>
        /// Only ZoomLevel01 here; the library's set goes up to ZoomLevel20.
        /// </summary>
        public ZoomLevel ZoomLevel01 { get; private set; }
    }

    /// <summary>
    /// The renderer's canvas; nothing draws here.
    /// </summary>
    public class GeoCanvas
    {
    }

    public class SimpleCandidate
    {
    }
}
