/*
 * Checks that PassTrackModel's date filter keeps whole calendar days. Tracks are added through a
 * NavisDAO and the model is built over it with times inside the days. The test switches the filter
 * on and off, calling Refresh after each change, and records the property-change names the window
 * would hear.
 */
using System;
using System.Collections.Generic;
using WELNEVEL.NAVIS.NavisDb;
using WELNEVEL.NAVIS.NavisDb.DataAccess;
using Xunit;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin.Tests
{
    /// <summary>
    /// The track list through PassTrackModel, over the database's shared context.
    /// </summary>
    public class PassTrackModelTests
    {
        [Fact]
        public void DateFilterListsTheTracksOfItsWholeDays()
        {
            var dao = new NavisDAO();
            Track before = AddTrack(dao, new DateTime(2025, 3, 4, 23, 59, 0));
            Track first = AddTrack(dao, new DateTime(2025, 3, 5, 0, 0, 0));
            Track last = AddTrack(dao, new DateTime(2025, 3, 7, 23, 59, 0));
            Track after = AddTrack(dao, new DateTime(2025, 3, 8, 0, 0, 0));
            var model = new PassTrackModel(new MapVisualizer(), dao)
            {
                DateFromFilter = new DateTime(2025, 3, 5, 14, 30, 0),
                DateToFilter = new DateTime(2025, 3, 7, 9, 0, 0)
            };
            // Subscribed after the initializer, so only the flag and the refreshed list are
            // expected here, not the two date settings.
            var changed = new List<string>();
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            model.IsDateFilterActive = true;
            model.Refresh();

            // 14:30 on the 5th and 9:00 on the 7th widen to those whole days, so the tracks one
            // minute before and at the start after them drop out.
            Assert.Equal(new[] { first, last }, model.AllTracks);
            // The filter box in the window binds to the flag.
            Assert.Equal(new[] { "IsDateFilterActive", "AllTracks" }, changed);

            model.IsDateFilterActive = false;
            model.Refresh();

            // Only containment is checked, since the shared context may hold other tracks.
            Assert.Contains(before, model.AllTracks);
            Assert.Contains(after, model.AllTracks);
        }

        private static Track AddTrack(NavisDAO dao, DateTime startDate)
        {
            var track = new Track { StartDate = startDate };
            dao.AddTrack(track, false);
            return track;
        }
    }
}
