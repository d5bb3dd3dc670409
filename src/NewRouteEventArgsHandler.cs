/*
 * Declares the handler signature that takes a sender object and a NewRouteEventArgs.
 */
namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    public delegate void NewRouteEventArgsHandler(object sender, NewRouteEventArgs e);
}
