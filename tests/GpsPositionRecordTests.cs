/*
 * Coordinates are given longitude first. CalcDistanceTraveled must return 0 until
 * SetPreviousGPSCoord has stored a previous coordinate; then a 0.01° step north must come to 1112
 * m, rounded to whole metres.
 */
using WELNEVEL.SystemEx;
using Xunit;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin.Tests
{
    public class GpsPositionRecordTests
    {
        [Fact]
        public void DistanceIsZeroWithoutPreviousCoordinateThenTheGreatCircleDistance()
        {
            var record = new GpsPositionRecord { GpsCoord = new Coordinate(14.5, 50.0) };
            Assert.Equal(0.0, record.CalcDistanceTraveled());

            record.SetPreviousGPSCoord();
            record.GpsCoord = new Coordinate(14.5, 50.01);

            Assert.Equal(1112.0, record.CalcDistanceTraveled(), 0);
        }
    }
}
