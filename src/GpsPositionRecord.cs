/*
 * Holds one GPS fix: the raw coordinate, the same point projected into map units, and optional
 * time, altitude, COG and SOG. It also keeps the coordinate of the last stored fix, so
 * CalcDistanceTraveled can measure the step from that fix to the current one.
 */
using System;
using PluginConfiguration = WELNEVEL.NAVIS.Plugins.PassTrackPlugin.Properties.Settings;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    public class GpsPositionRecord
    {
        public ThinkGeo.MapSuite.Core.PointShape ProjectedPosition
        {
            get;
            set;
        }

        public WELNEVEL.SystemEx.Coordinate GpsCoord
        {
            get;
            set;
        }

        public WELNEVEL.SystemEx.Coordinate PreviousGPSCoord
        {
            get;
            set;
        }

        public DateTime? GpsTime { get; set; }

        public double? Altitude
        {
            get;
            set;
        }

        public double? COG
        {
            get;
            set;
        }

        public double? SOG
        {
            get;
            set;
        }

        /// <summary>
        /// Returns 0.0 when no previous coordinate is set, for example for the first fix after
        /// ClearPreviousGPSCoord; otherwise it returns the absolute distance between the two
        /// coordinates.
        /// </summary>
        public double CalcDistanceTraveled()
        {
            return PreviousGPSCoord != null ? Math.Abs(GpsCoord.Distance(PreviousGPSCoord)) : 0.0;
        }

        /// <summary>
        /// Copies the reference to the current coordinate. SetCurrentGpsPosition assigns a new
        /// Coordinate for each fix, so the stored previous value is not changed by the next fix.
        /// </summary>
        public void SetPreviousGPSCoord()
        {
            PreviousGPSCoord = GpsCoord;
        }

        public void ClearPreviousGPSCoord()
        {
            PreviousGPSCoord = null;
        }
    }
}
