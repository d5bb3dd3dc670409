// Stand-in for the host program's database (WELNEVEL.NAVIS.NavisDb), written from the plug-in's
// calls: tracks, routes and waypoints in one context that every DAO of the process shares, saved
// as one XML file in the folder that APPLICATION_USERLOCAL_DIRECTORY names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using WELNEVEL.NAVIS.NavisDb.Model;

namespace WELNEVEL.NAVIS.NavisDb
{
    public class Track : INotifyPropertyChanged
    {
        private bool _visible;

        public event PropertyChangedEventHandler PropertyChanged;

        public int TrackId { get; set; }

        public string Name { get; set; }

        public string TrackNotes { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public float? AverageSpeed { get; set; }

        public float? DistanceTraveled { get; set; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Visible"));
            }
        }

        public bool Active { get; set; }

        public int PntCount { get; set; }

        public float? MinX { get; set; }

        public float? MinY { get; set; }

        public float? MaxX { get; set; }

        public float? MaxY { get; set; }
    }

    public class Waypoint
    {
        /// <summary>
        /// Longitude in degrees.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Latitude in degrees.
        /// </summary>
        public double Y { get; set; }

        public DateTime? CreateTime { get; set; }
    }

    public class Route
    {
        public Route()
        {
            Waypoints = new List<Waypoint>();
        }

        public int RouteId { get; set; }

        public string Name { get; set; }

        public List<Waypoint> Waypoints { get; set; }
    }

    public static class NavisDbImpExp
    {
        /// <summary>
        /// A waypoint from a GPX point element: lat and lon attributes and an optional time.
        /// </summary>
        public static Waypoint ReadWaypointFromGpx(XElement element)
        {
            XElement time = element.Element(element.Name.Namespace + "time");
            return new Waypoint
            {
                X = double.Parse((string)element.Attribute("lon"), CultureInfo.InvariantCulture),
                Y = double.Parse((string)element.Attribute("lat"), CultureInfo.InvariantCulture),
                CreateTime = time == null ? (DateTime?)null
                    : DateTime.Parse(time.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            };
        }
    }
}

namespace WELNEVEL.NAVIS.NavisDb.Model
{
    public class NavisContext
    {
        public NavisContext()
        {
            Tracks = new List<Track>();
            Routes = new List<Route>();
        }

        public List<Track> Tracks { get; set; }

        public List<Route> Routes { get; set; }
    }
}

namespace WELNEVEL.NAVIS.NavisDb.DataAccess
{
    public class NavisDAO : IDisposable
    {
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(NavisContext));
        private static readonly object _lock = new object();
        private static NavisContext _context;

        /// <summary>
        /// The first DAO of the process reads the file.
        /// </summary>
        public NavisDAO()
        {
            lock (_lock)
            {
                if (_context == null)
                    Reload();
            }
        }

        public static string FileName
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("APPLICATION_USERLOCAL_DIRECTORY") ?? string.Empty, "NavisDb.xml"); }
        }

        public NavisContext Context
        {
            get { return _context; }
        }

        /// <summary>
        /// Has the shared context read the file again, as after a restore.
        /// </summary>
        public static void Reload()
        {
            lock (_lock)
            {
                if (File.Exists(FileName))
                {
                    using (var stream = File.OpenRead(FileName))
                    {
                        _context = (NavisContext)_serializer.Deserialize(stream);
                    }
                }
                else
                {
                    _context = new NavisContext();
                }
            }
        }

        public ObservableCollection<Track> GetTracks()
        {
            lock (_lock)
            {
                return new ObservableCollection<Track>(_context.Tracks);
            }
        }

        /// <summary>
        /// The tracks that start in [from, to).
        /// </summary>
        public ObservableCollection<Track> GetTracks(DateTime from, DateTime to)
        {
            lock (_lock)
            {
                return new ObservableCollection<Track>(_context.Tracks.Where(t => t.StartDate >= from && t.StartDate < to));
            }
        }

        public Track FindTrackById(int id)
        {
            lock (_lock)
            {
                return _context.Tracks.FirstOrDefault(t => t.TrackId == id);
            }
        }

        public Track FindLastTrack()
        {
            lock (_lock)
            {
                return _context.Tracks.OrderByDescending(t => t.TrackId).FirstOrDefault();
            }
        }

        public DateTime? FindOldestTrackStartDate()
        {
            lock (_lock)
            {
                return _context.Tracks.Min(t => t.StartDate);
            }
        }

        public void AddTrack(Track track, bool saveChanges)
        {
            lock (_lock)
            {
                track.TrackId = _context.Tracks.Select(t => t.TrackId).DefaultIfEmpty().Max() + 1;
                _context.Tracks.Add(track);
            }
            if (saveChanges)
                SaveChanges();
        }

        public void AddRoute(Route route, bool saveChanges)
        {
            lock (_lock)
            {
                route.RouteId = _context.Routes.Select(r => r.RouteId).DefaultIfEmpty().Max() + 1;
                _context.Routes.Add(route);
            }
            if (saveChanges)
                SaveChanges();
        }

        public void SaveChanges()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
                using (var stream = File.Create(FileName))
                {
                    _serializer.Serialize(stream, _context);
                }
            }
        }

        /// <summary>
        /// Leaves the shared context alone.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
