// Stand-in for the map library (ThinkGeo.MapSuite.Core): shapes, features, the projection between
// WGS84 and spherical Mercator, and the screen-to-world helper. Drawing is the renderer's and is
// not rebuilt.
using System;
using System.Collections.Generic;

namespace ThinkGeo.MapSuite.Core
{
    /// <summary>
    /// This stub has only Meter, unlike the library's GeographyUnit and DistanceUnit, which also
    /// offer units such as DecimalDegree and Feet.
    /// </summary>
    public enum GeographyUnit
    {
        Meter
    }

    public enum DistanceUnit
    {
        Meter
    }

    public abstract class BaseShape
    {
        /// <summary>
        /// A new shape of the same type with every point passed through convert.
        /// </summary>
        internal abstract BaseShape Convert(Func<PointShape, PointShape> convert);
    }

    public class PointShape : BaseShape
    {
        public PointShape(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        internal override BaseShape Convert(Func<PointShape, PointShape> convert)
        {
            return convert(this);
        }

        internal double DistanceTo(PointShape other)
        {
            return Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
        }
    }

    public class RectangleShape : BaseShape
    {
        public RectangleShape(double upperLeftX, double upperLeftY, double lowerRightX, double lowerRightY)
        {
            UpperLeftPoint = new PointShape(upperLeftX, upperLeftY);
            LowerRightPoint = new PointShape(lowerRightX, lowerRightY);
        }

        public PointShape UpperLeftPoint { get; private set; }

        public PointShape LowerRightPoint { get; private set; }

        public double Width
        {
            get { return LowerRightPoint.X - UpperLeftPoint.X; }
        }

        public double Height
        {
            get { return UpperLeftPoint.Y - LowerRightPoint.Y; }
        }

        /// <summary>
        /// Grows width and height by the percentage, about the centre.
        /// </summary>
        public void ScaleUp(double percentage)
        {
            double dx = Width * percentage / 200.0;
            double dy = Height * percentage / 200.0;
            UpperLeftPoint = new PointShape(UpperLeftPoint.X - dx, UpperLeftPoint.Y + dy);
            LowerRightPoint = new PointShape(LowerRightPoint.X + dx, LowerRightPoint.Y - dy);
        }

        internal override BaseShape Convert(Func<PointShape, PointShape> convert)
        {
            PointShape upperLeft = convert(UpperLeftPoint);
            PointShape lowerRight = convert(LowerRightPoint);
            return new RectangleShape(upperLeft.X, upperLeft.Y, lowerRight.X, lowerRight.Y);
        }
    }

    /// <summary>
    /// A shape with its column values as text.
    /// </summary>
    public class Feature
    {
        private readonly BaseShape _shape;

        public Feature(BaseShape shape, IDictionary<string, string> columnValues)
        {
            _shape = shape;
            ColumnValues = new Dictionary<string, string>(columnValues);
        }

        public Dictionary<string, string> ColumnValues { get; private set; }

        public BaseShape GetShape()
        {
            return _shape;
        }
    }

    /// <summary>
    /// Converts shapes between an internal (stored) and an external (map) SRS. EPSG 4326 (WGS84
    /// degrees) and 3857 (spherical Mercator metres) are known.
    /// </summary>
    public class Projection
    {
        private const double EARTH_RADIUS = 6378137.0;

        private readonly int _internalSrs;
        private readonly int _externalSrs;

        public Projection(int internalSrs, int externalSrs)
        {
            foreach (int srs in new[] { internalSrs, externalSrs })
            {
                if (srs != 4326 && srs != 3857)
                    throw new NotSupportedException("EPSG " + srs + " is not supported");
            }
            _internalSrs = internalSrs;
            _externalSrs = externalSrs;
        }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            IsOpen = true;
        }

        public BaseShape ConvertToExternalProjection(BaseShape shape)
        {
            return Convert(shape, _internalSrs, _externalSrs);
        }

        public BaseShape ConvertToInternalProjection(BaseShape shape)
        {
            return Convert(shape, _externalSrs, _internalSrs);
        }

        private static BaseShape Convert(BaseShape shape, int fromSrs, int toSrs)
        {
            if (fromSrs == toSrs)
                return shape.Convert(p => new PointShape(p.X, p.Y));

            return shape.Convert(fromSrs == 4326 ? (Func<PointShape, PointShape>)ToMercator : ToWgs84);
        }

        private static PointShape ToMercator(PointShape p)
        {
            double y = EARTH_RADIUS * Math.Log(Math.Tan(Math.PI / 4 + p.Y * Math.PI / 360.0));
            return new PointShape(EARTH_RADIUS * p.X * Math.PI / 180.0, y);
        }

        private static PointShape ToWgs84(PointShape p)
        {
            double latitude = (2 * Math.Atan(Math.Exp(p.Y / EARTH_RADIUS)) - Math.PI / 2) * 180.0 / Math.PI;
            return new PointShape(p.X / EARTH_RADIUS * 180.0 / Math.PI, latitude);
        }
    }

    public struct ScreenPointF
    {
        public ScreenPointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; private set; }

        public float Y { get; private set; }
    }

    public static class ExtentHelper
    {
        /// <summary>
        /// The world distance that the pixels from a to b cover at that extent and screen size.
        /// </summary>
        public static double GetWorldDistanceBetweenTwoScreenPoints(RectangleShape extent, ScreenPointF a, ScreenPointF b, float screenWidth, float screenHeight, GeographyUnit worldUnit, DistanceUnit distanceUnit)
        {
            double dx = (b.X - a.X) * extent.Width / screenWidth;
            double dy = (b.Y - a.Y) * extent.Height / screenHeight;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
