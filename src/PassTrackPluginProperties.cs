/*
 * Holds the track recording and display settings that the plugin passes to the track manager at
 * startup and after each update. The constructor sets defaults. Category values group the settings
 * as "1" for recording thresholds, "2" for symbol appearance and "3" for auto start and continue.
 * The minimum and maximum distance and stop-after settings use values of zero or below to mean
 * off, which the hidden read-only Enabled flags expose. The brushes are marked XmlIgnore and are
 * left out of XML serialization.
 */
using WELNEVEL.SystemEx.Localization;
using System.Windows.Media;
using WELNEVEL.Framework.Rawe.Core;
using System.Xml.Serialization;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using WELNEVEL.NAVIS.Commons;


namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    [Export]
    public class PassTrackPluginProperties : APluginProperties<PassTrackPluginProperties>
    {


        /// <summary>
        /// Defaults are interval 15, stop-after 10 and symbol size 8. Both distances start at 0, so
        /// their Enabled flags start false, and both auto flags take DEFAULT_AUTO_CONTINUE_TRACK,
        /// which is true.
        /// </summary>
        public PassTrackPluginProperties()
        {
            TrackRecordingInterval = DEFAULT_RECORDING_INTERVAL;
            TrackRecordingStopAfter = DEFAULT_RECORDING_STOP_AFTER;
            TrackMinDistance = 0; 
            TrackMaxDistance = 0; 
            // The Brushes members are shared frozen instances, so a new brush must be assigned
            // instead of changing this one.
            TrackRecSymbolColor = Brushes.DarkRed; 
            TrackSymbolColor = Brushes.DarkBlue;
            TrackSymbolSize = DEFAULT_TRACK_SYMBOL_SIZE;
            TrackRecordingAutoStart = DEFAULT_AUTO_CONTINUE_TRACK;
            TrackAutoContinue = DEFAULT_AUTO_CONTINUE_TRACK;
        }


        /// <summary>
        /// Returns the imported PassTrackPlugin export, seen through IPluginInfo.
        /// </summary>
        public override IPluginInfo GetPluginInfo()
        {
            return _pluginInfo;
        }


        /// <summary>
        /// Returns null, so no custom control is supplied for these settings.
        /// </summary>
        public override UserControl GetControl()
        {
            return null;
        }

        #region Properties

        /// <summary>
        /// Imports the export registered under the PassTrackPlugin type and holds it as IPluginInfo
        /// for GetPluginInfo.
        /// </summary>
        [Import(typeof(PassTrackPlugin))]
        private IPluginInfo _pluginInfo = null;

        private const int DEFAULT_RECORDING_INTERVAL = 15;
        private const int DEFAULT_RECORDING_STOP_AFTER = 10;
        private const int DEFAULT_TRACK_SYMBOL_SIZE = 8;
        private const bool DEFAULT_AUTO_CONTINUE_TRACK = true;

        [LocalizedDisplayNameAttribute("TRACK_REC_AUTO_START", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_REC_AUTO_START_D", typeof (TH))]
        [Category("3")]
        public bool TrackRecordingAutoStart { get; set; }

        [LocalizedDisplayNameAttribute("TRACK_AUTO_CONTINUE", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_AUTO_CONTINUE_D", typeof (TH))]
        [Category("3")]
        public bool TrackAutoContinue { get; set; }

        [Category("1")]
        [LocalizedDisplayNameAttribute("TRACK_REC_INTERVAL", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_REC_INTERVAL_D", typeof (TH))]
        public int TrackRecordingInterval { get; set; }

        [Category("1")]
        [LocalizedDisplayNameAttribute("TRACK_REC_MIN_DIST", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_REC_MIN_DIST_D", typeof (TH))]
        public int TrackMinDistance { get; set; }

        [Category("1")]
        [LocalizedDisplayNameAttribute("TRACK_REC_MAX_DIST", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_REC_MAX_DIST_D", typeof (TH))]
        public int TrackMaxDistance { get; set; }

        [Category("1")]
        [LocalizedDisplayNameAttribute("TRACK_REC_STOP_AFTER", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_REC_STOP_AFTER_D", typeof (TH))]
        public int TrackRecordingStopAfter { get; set; }

        /// <summary>
        /// XmlIgnore keeps this brush out of XmlSerializer output; like TrackSymbolColor, it starts
        /// from the constructor default.
        /// </summary>
        [Category("2")]
        [LocalizedDisplayNameAttribute("TRACK_REC_SYMBOL_COLOR", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_REC_SYMBOL_COLOR_D", typeof (TH))]
        [XmlIgnore]
        public SolidColorBrush TrackRecSymbolColor { get; set; }

        [Category("2")]
        [LocalizedDisplayNameAttribute("TRACK_SYMBOL_COLOR", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_SYMBOL_COLOR_D", typeof (TH))]
        [XmlIgnore]
        public SolidColorBrush TrackSymbolColor { get; set; }

        [Category("2")]
        [LocalizedDisplayNameAttribute("TRACK_SYMBOL_SIZE", typeof (TH))]
        [LocalizedDescriptionAttribute("TRACK_SYMBOL_SIZE_D", typeof (TH))]
        public int TrackSymbolSize { get; set; }


        /// <summary>
        /// True only for a positive TrackMinDistance; the default 0 gives false.
        /// </summary>
        [Browsable(false)]
        public bool TrackMinDistanceEnabled
        {
            get
            {
                return TrackMinDistance > 0;
            }
        }


        /// <summary>
        /// Same rule as the minimum: 0 or below disables it. This flag is also excluded from XML.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public bool TrackMaxDistanceEnabled
        {
            get
            {
                return TrackMaxDistance > 0;
            }
        }


        /// <summary>
        /// True for any positive TrackRecordingStopAfter, so the default 10 gives true and 0 turns
        /// it off.
        /// </summary>
        [Browsable(false)]
        public bool TrackRecordingStopAfterEnabled
        {
            get
            {
                return TrackRecordingStopAfter > 0;
            }
        }


        /// <summary>
        /// Hidden from property browsing and null until something assigns a track id.
        /// </summary>
        [Browsable(false)]
        public int? RecordingTrackId
        {
            get { return _recordingTrackId; }
            set { _recordingTrackId = value; }
        }


        private int? _recordingTrackId = null;

        #endregion
    }
}
