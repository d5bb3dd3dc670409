/*
 * Stands in for the map module's view in tests. Layers go into a keyed list, while refreshes and
 * zooms are written down instead of drawn, so a test can read which layers were redrawn and where
 * the map moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ThinkGeo.MapSuite.Core;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.Modules.MapModuleAPI;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin.Tests
{
    /// <summary>
    /// A map in spherical Mercator that keeps layers by key and records zooms and refreshes; its
    /// extent is 1000 m wide on 100 pixels.
    /// </summary>
    internal class TestMapView : IMapView
    {
        /// <summary>
        /// A list allows duplicate keys: FindLayer returns the first, RemoveLayer drops all, and a
        /// missing key gives a null layer.
        /// </summary>
        private readonly List<KeyValuePair<string, Layer>> _layers = new List<KeyValuePair<string, Layer>>();

        /// <summary>
        /// Handlers are discarded, so the event is never raised.
        /// </summary>
        public event EventHandler MapSRSChanged
        {
            add { }
            remove { }
        }

        public List<string> Refreshed { get; } = new List<string>();

        public RectangleShape ZoomedTo { get; private set; }

        public int MapSRS => 3857;

        public MapControl MapControl { get; } = new MapControl();

        /// <summary>
        /// Corners run upper-left to lower-right, so it is also 1000 m tall, 10 m per pixel.
        /// </summary>
        public RectangleShape CurrentExtent { get; } = new RectangleShape(1600000, 6500000, 1601000, 6499000);

        public float ScreenWidth => 100;

        public float ScreenHeight => 100;

        public double MouseWgsX => 0;

        public double MouseWgsY => 0;

        public Layer FindLayer(string key) => _layers.FirstOrDefault(l => l.Key == key).Value;

        public IEnumerable<string> FindLayers(string keyPrefix) => _layers.Where(l => l.Key.StartsWith(keyPrefix)).Select(l => l.Key).ToList();

        public void AddLayer(string key, Layer layer) => _layers.Add(new KeyValuePair<string, Layer>(key, layer));

        public void RemoveLayer(string key) => _layers.RemoveAll(l => l.Key == key);

        /// <summary>
        /// A whole-map refresh is recorded as null.
        /// </summary>
        public void Refresh() => Refreshed.Add(null);

        public void Refresh(string key) => Refreshed.Add(key);

        /// <summary>
        /// The refresh flag is ignored and adds nothing to Refreshed.
        /// </summary>
        public void ZoomTo(RectangleShape extent, bool refresh) => ZoomedTo = extent;
    }
}
