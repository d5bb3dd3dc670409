// Stand-in for the host program's map library extensions (WELNEVEL.MapSuiteEx), written from the
// plug-in's calls: one cached projection per SRS pair, and projecting points, rectangles and
// coordinates with it.
using System.Collections.Generic;
using ThinkGeo.MapSuite.Core;
using WELNEVEL.SystemEx;

namespace WELNEVEL.MapSuiteEx.ProjectionExtensions
{
    public class CachedProjection
    {
        private readonly Dictionary<string, Projection> _projections = new Dictionary<string, Projection>();

        /// <summary>
        /// The projection from fromSrs (stored) to toSrs (map), made once a pair.
        /// </summary>
        public Projection GetProjection(int fromSrs, int toSrs)
        {
            lock (_projections)
            {
                string key = fromSrs + ">" + toSrs;
                Projection projection;
                if (!_projections.TryGetValue(key, out projection))
                {
                    projection = new Projection(fromSrs, toSrs);
                    _projections.Add(key, projection);
                }
                return projection;
            }
        }
    }

    public static class ProjectionExtensions
    {
        /// <summary>
        /// Projects the point in place.
        /// </summary>
        public static void ProjectMe(this PointShape point, int fromSrs, int toSrs)
        {
            PointShape projected = point.Project(fromSrs, toSrs);
            point.X = projected.X;
            point.Y = projected.Y;
        }

        /// <summary>
        /// A new shape of the same type in toSrs.
        /// </summary>
        public static T Project<T>(this T shape, int fromSrs, int toSrs) where T : BaseShape
        {
            return (T)Singleton<CachedProjection>.Instance.GetProjection(fromSrs, toSrs).ConvertToExternalProjection(shape);
        }

        /// <summary>
        /// The WGS84 coordinate as a point in toSrs.
        /// </summary>
        public static PointShape Project(this Coordinate coordinate, int toSrs)
        {
            return new PointShape(coordinate.Longitude, coordinate.Latitude).Project(4326, toSrs);
        }
    }
}
