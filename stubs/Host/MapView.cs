// Stand-in for the host program's map view: keeps the layers by key in the order added, the map's
// SRS (3857), its extent, the screen size and the mouse position in WGS84. It draws nothing: the
// renderer is not rebuilt.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using ThinkGeo.MapSuite.Core;
using WELNEVEL.MapSuiteEx.ProjectionExtensions;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.Modules.MapModuleAPI;

namespace WELNEVEL.Host
{
    [Export(typeof(IMapView))]
    public class MapView : UserControl, IMapView
    {
        private const double WORLD = 20037508.34;

        private readonly List<KeyValuePair<string, Layer>> _layers = new List<KeyValuePair<string, Layer>>();

        public MapView()
        {
            MapControl = new MapControl();
            CurrentExtent = new RectangleShape(-WORLD, WORLD, WORLD, -WORLD);
            // A background makes the whole area take mouse input.
            Background = Brushes.LightBlue;
            SizeChanged += (sender, e) =>
            {
                ScreenWidth = (float)e.NewSize.Width;
                ScreenHeight = (float)e.NewSize.Height;
            };
            MouseMove += (sender, e) =>
            {
                var position = e.GetPosition(this);
                var mouse = new PointShape(
                    CurrentExtent.UpperLeftPoint.X + position.X / ScreenWidth * CurrentExtent.Width,
                    CurrentExtent.UpperLeftPoint.Y - position.Y / ScreenHeight * CurrentExtent.Height).Project(MapSRS, 4326);
                MouseWgsX = mouse.X;
                MouseWgsY = mouse.Y;
            };
        }

        public event EventHandler MapSRSChanged;

        public int MapSRS
        {
            get { return 3857; }
        }

        public MapControl MapControl { get; private set; }

        public RectangleShape CurrentExtent { get; private set; }

        public float ScreenWidth { get; private set; }

        public float ScreenHeight { get; private set; }

        public double MouseWgsX { get; private set; }

        public double MouseWgsY { get; private set; }

        public Layer FindLayer(string key)
        {
            lock (_layers)
            {
                return _layers.FirstOrDefault(l => l.Key == key).Value;
            }
        }

        public IEnumerable<string> FindLayers(string keyPrefix)
        {
            lock (_layers)
            {
                return _layers.Where(l => l.Key.StartsWith(keyPrefix)).Select(l => l.Key).ToList();
            }
        }

        public void AddLayer(string key, Layer layer)
        {
            lock (_layers)
            {
                RemoveLayer(key);
                _layers.Add(new KeyValuePair<string, Layer>(key, layer));
            }
        }

        public void RemoveLayer(string key)
        {
            lock (_layers)
            {
                _layers.RemoveAll(l => l.Key == key);
            }
        }

        public void Refresh()
        {
        }

        public void Refresh(string key)
        {
        }

        public void ZoomTo(RectangleShape extent, bool refresh)
        {
            CurrentExtent = extent;
        }
    }
}
