/*
 * Carries the id of a newly created route from the track manager window's OnNewRoute event to its
 * handlers.
 */
using System;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    public class NewRouteEventArgs : EventArgs
    {
        private int _routeId;

        public NewRouteEventArgs(int routeId)
        {
            _routeId = routeId;
        }

        public int RouteId
        {
            get { return _routeId; }
        }
    }
}
