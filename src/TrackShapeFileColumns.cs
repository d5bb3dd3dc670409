/*
 * Names five track columns, numbered from zero in the order declared.
 */
namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    enum TrackShapeFileColumns
    {
        TrackId,
        PosDate,
        Altitude,
        COG,
        SOG,
    }
}
