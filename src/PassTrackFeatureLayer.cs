/*
 * Wraps a shape-file feature layer so that drawing, opening, closing, appending track points and
 * nearest-feature queries all run under one per-instance lock. Exceptions from drawing and opening
 * are logged and not rethrown. AddTrackPoint and GetFeaturesNearestTo each open the layer, do
 * their work and close it again in a finally block, so the layer is left closed between these
 * calls. A draw therefore cannot run while a point is being written inside a transaction.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ThinkGeo.MapSuite.Core;
using NLog;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    internal class PassTrackFeatureLayer : ShapeFileFeatureLayer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The one lock shared by every override and public method of this instance.
        /// </summary>
        private volatile object _locker = new object();

        public PassTrackFeatureLayer()
        {
        }

        public PassTrackFeatureLayer(string shapePathFilename, ShapeFileReadWriteMode readWriteMode)
            : base(shapePathFilename, readWriteMode)
        {
        }


        /// <summary>
        /// A failed draw is logged and swallowed, so the error does not reach the caller that is
        /// rendering the map.
        /// </summary>
        protected override void DrawCore(GeoCanvas canvas, Collection<SimpleCandidate> labelsInAllLayers)
        {
            lock (_locker)
            {
                try
                {
                    base.DrawCore(canvas, labelsInAllLayers);
                }
                catch (Exception ex)
                {
                    logger.ErrorException(null, ex);
                }
            }
        }

        protected override void OpenCore()
        {
            lock (_locker)
            {
                try
                {
                    base.OpenCore();
                }
                catch (Exception ex)
                {
                    logger.ErrorException(null, ex);
                }
            }
        }

        /// <summary>
        /// Unlike draw and open, failures here are not caught and reach the caller. Because C#
        /// locks are reentrant on the same thread, this also works if Close reaches this override
        /// from inside the lock held by SafeClose, AddTrackPoint or GetFeaturesNearestTo.
        /// </summary>
        protected override void CloseCore()
        {
            lock (_locker)
            {
                base.CloseCore();
            }
        }

        /// <summary>
        /// Closes the layer and then its feature source, both under the lock.
        /// </summary>
        public void SafeClose()
        {
            lock (_locker)
            {
                base.Close();
                base.FeatureSource.Close();
            }
        }

        /// <summary>
        /// Appends one point for trackId inside its own transaction and returns true only when
        /// AddFeature completed without throwing. The TrackId column is always written, and the
        /// other columns only when their value is present. For example, with GpsTime null and
        /// Altitude 12.5, only TrackId and Altitude are filled.
        /// </summary>
        public bool AddTrackPoint(GpsPositionRecord pos, int trackId)
        {
            bool retVal = false;

            lock (_locker)
            {
                try
                {
                    base.Open();

                    // A transaction left open by an earlier call is discarded, so the new
                    // transaction holds only this point.
                    if (base.FeatureSource.IsInTransaction)
                    {
                        base.FeatureSource.RollbackTransaction();
                    }

                    base.FeatureSource.BeginTransaction();

                    try
                    {
                        var arguments = new Dictionary<string, string>();
                        arguments.Add(TrackShapeFileColumns.TrackId.ToString(), trackId.ToString());
                        if (pos.GpsTime.HasValue)
                            arguments.Add(TrackShapeFileColumns.PosDate.ToString(), pos.GpsTime.Value.ToBinary().ToString());

                        if (pos.Altitude.HasValue)
                            arguments.Add(TrackShapeFileColumns.Altitude.ToString(), pos.Altitude.ToString());

                        if (pos.COG.HasValue)
                            arguments.Add(TrackShapeFileColumns.COG.ToString(), pos.COG.ToString());

                        if (pos.SOG.HasValue)
                            arguments.Add(TrackShapeFileColumns.SOG.ToString(), pos.SOG.ToString());

                        base.FeatureSource.AddFeature(pos.ProjectedPosition, arguments);

                        // This line is reached only when AddFeature did not throw. The commit
                        // happens in the finally block below.
                        retVal = true;
                    }
                    catch (Exception ex)
                    {
                        logger.ErrorException(null, ex);

                        base.FeatureSource.RollbackTransaction();
                        retVal = false;
                    }
                    finally
                    {
                        // Nothing is left to commit after a rollback.
                        if (base.FeatureSource.IsInTransaction)
                            base.FeatureSource.CommitTransaction();
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorException(null, ex);

                    // Catches failures from Open, the rollback or BeginTransaction, and rolls back
                    // only if a transaction is still open.
                    if (base.FeatureSource.IsInTransaction)
                        base.FeatureSource.RollbackTransaction();
                    retVal = false;
                }
                finally
                {
                    // Runs on success and on failure, so the layer is closed after every call.
                    base.Close();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns at most one feature (count 1) within searchDist meters of queryPos, with the map
        /// treated as being in meters. It returns null if opening or querying throws, because
        /// results keeps its initial null.
        /// </summary>
        public Collection<Feature> GetFeaturesNearestTo(PointShape queryPos, double searchDist, string[] columns)
        {
            Collection<Feature> results = null;
            lock (_locker)
            {
                try
                {
                    base.Open();

                    results = base.QueryTools.GetFeaturesNearestTo(queryPos, GeographyUnit.Meter, 1, columns, searchDist, DistanceUnit.Meter);
                }
                catch (Exception)
                {
                }
                finally
                {
                    base.Close();
                }
            }

            return results;
        }
    }
}
