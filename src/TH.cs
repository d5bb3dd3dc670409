using NLog;
using WELNEVEL.SystemEx.Localization;
using WELNEVEL.SystemEx;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
	/// <summary>
	/// Texts for the track plugin are looked up through this translator; ATranslator is
	/// parameterised with the class itself, so TH is passed as its own type argument.
	/// </summary>
	public class TH : ATranslator<TH>
	{
		/// <summary>
		/// Each constant's value is the lookup key in the embedded resources, so the value, not the
		/// field name, must match the resource entry. Most match their field name, but
		/// TRACK_AUTO_START maps to "TRACK_REC_AUTO_START" and TITLE to lowercase "title"; renaming
		/// a field is safe, changing a value needs the resource key changed too.
		/// </summary>
		public const string
			TRACK_REC_INTERVAL = "TRACK_REC_INTERVAL",
			TRACK_REC_INTERVAL_D = "TRACK_REC_INTERVAL_D",
			TRACK_AUTO_START = "TRACK_REC_AUTO_START",
			TRACK_AUTO_START_D = "TRACK_REC_AUTO_START_D",
			TRACK_AUTO_CONTINUE = "TRACK_AUTO_CONTINUE",
			TRACK_AUTO_CONTINUE_D = "TRACK_AUTO_CONTINUE_D",
			TRACK_REC_STOP_AFTER = "TRACK_REC_STOP_AFTER",
			TRACK_REC_STOP_AFTER_D = "TRACK_REC_STOP_AFTER_D",
			TRACK_REC_MIN_DIST = "TRACK_REC_MIN_DIST",
			TRACK_REC_MIN_DIST_D = "TRACK_REC_MIN_DIST_D",
			TRACK_REC_MAX_DIST = "TRACK_REC_MAX_DIST",
			TRACK_REC_MAX_DIST_D = "TRACK_REC_MAX_DIST_D",
			TRACK_REC_SYMBOL_COLOR = "TRACK_REC_SYMBOL_COLOR",
			TRACK_REC_SYMBOL_COLOR_D = "TRACK_REC_SYMBOL_COLOR_D",
			TRACK_SYMBOL_COLOR = "TRACK_SYMBOL_COLOR",
			TRACK_SYMBOL_COLOR_D = "TRACK_SYMBOL_COLOR_D",
			TRACK_SYMBOL_SIZE = "TRACK_SYMBOL_SIZE",
			TRACK_SYMBOL_SIZE_D = "TRACK_SYMBOL_SIZE_D",
			TRACK_MGR_CAPTION = "TRACK_MGR_CAPTION",
			C_NAME_DESC = "C_NAME_DESC",	// names and descriptions in the track statistics window LISTVIEW
			L_COUNT = "L_COUNT",			// records count (of tracks)
			C_DESC = "C_DESC",				// column Description of the tracks listview
			L_TRACK_REC = "L_TRACK_REC",	// Track recording section label
			H_TRACK_REC = "H_TRACK_REC",	// Track recording section help
			L_IMPORT_TRACK = "L_IMPORT_TRACK",
			L_EXPORT_TRACK = "L_EXPORT_TRACK",
			L_EXPORT_ALL = "L_EXPORT_ALL",
			L_EXPORT_SELECTED = "L_EXPORT_SELECTED",
			L_TRACK_LOG = "L_TRACK_LOG",    // track log split label

			TT_IMPORT_TRACK = "TT_IMPORT_TRACK",	// button import - tooltip
			TRACK_FILE_FILTER = "TRACK_FILE_FILTER",
			T_TRACK_LOG_VISIBILITY = "T_TRACK_LOG_VISIBILITY",

										/// cell table in the track statistics window records
            C_ACTIVE = "C_ACTIVE",
            C_ON = "C_ON",
            C_OFF = "C_OFF",			// tranlate On/Off
            C_DISABLED = "C_DISABLED",	// translate disabled

            TITLE = "title",

										//// manage routes window cell stands for
            M_SIMPLIFICATION_MORE_LINES = "M_SIMPLIFICATION_MORE_LINES",
            M_TRACK_SIMPLIFIED = "M_TRACK_SIMPLIFIED",

										//// convert track to route window						
            CONVERT_TRACK_TO_ROUTE_WIN_TITLE = "CONVERT_TRACK_TO_ROUTE_WIN_TITLE",
            C_NAME = "C_NAME",						// name text in the convert track to route window - and tooltip to the new route name
            C_TOLERANCE = "C_TOLERANCE",							// text label for slider controls
            C_CONVERT = "C_CONVERT",
            C_CANCEL = "C_CANCEL",

										//// import export ...
            M_NOT_SUPPORTED_FILE = "M_NOT_SUPPORTED_FILE",		// notification when import file is not supported
            M_IMPORT_FAILED = "M_IMPORT_FAILED",				// when import file fails
            M_EXPORT_FAILED = "M_EXPORT_FAILED",				// when export file fails
            GPX_FILE_FILTER = "GPX_FILE_FILTER",
            EXPORT_FILE_FILTER = "EXPORT_FILE_FILTER",

										//// g ui - column headers in the plugin track lists
            C_VISIBLE = "C_VISIBLE",				// columnheader for route is visible checkbox
            TT_VISIBLE = "TT_VISIBLE",				// tooltip for route is visible checkbox

            C_START = "C_START",					// columnheader for start time
            TT_START = "TT_START",					// tooltip for start time

            C_END = "C_END",						// columnheader for end time
            TT_END = "TT_END",						// tooltip for end time

            C_DISTANCE = "C_DISTANCE",

            C_SPEED = "C_SPEED",
            C_FILTERING_FROM = "C_FILTERING_FROM",
            TT_FILTERING_FROM = "TT_FILTERING_FROM",// tooltip

            C_TO = "C_TO",
            TT_VISIBILITY = "TT_VISIBILITY",

            C_DURATION = "C_DURATION",
            TT_PLACE_FOR_NOTES = "TT_PLACE_FOR_NOTES",

            C_NAME2 = "C_NAME2",

			C_TOGGLE_VISIBILITY_MENU_ITEM = "C_TOGGLE_VISIBILITY_MENU_ITEM",		// context menu title "toogle track visibility"
            C_START_NEW_TRACK_MENU_ITEM = "C_START_NEW_TRACK_MENU_ITEM",		// context menu title "start new track"
            C_ZOOM_MENU_ITEM = "C_ZOOM_MENU_ITEM",		// context menu title "zoom to route extent"
            TT_ZOOM_MENU_ITEM = "TT_ZOOM_MENU_ITEM",	// context menu title tool tip
            C_EXPORT_MENU_ITEM = "C_EXPORT_MENU_ITEM",		// context menu title "export route"
            TT_EXPORT_MENU_ITEM = "TT_EXPORT_MENU_ITEM",	// context menu title tool tip
            C_CONVERT_MENU_ITEM = "C_CONVERT_MENU_ITEM",		// context menu title "convert to route"
            TT_CONVERT_MENU_ITEM = "TT_CONVERT_MENU_ITEM",	// context menu title tool tip
            C_DELETE_TRACK_MENU_ITEM = "C_DELETE_TRACK_MENU_ITEM",	// delete click menu item ...
            TT_PNTCOUNT = "TT_PNTCOUNT",                    // points in track counter in the cell value

            C_DELETE_TRACK_CAPT = "C_DELETE_TRACK_CAPT",	// "Delete Tracks" -- confirmation win
            C_DELETE_TRACKS_MSG = "C_DELETE_TRACKS_MSG",	// confirmation message
            C_DELETE_TRACK_MSG = "C_DELETE_TRACK_MSG",	// confirmation message


            Q_CANCEL_IMPORT = "Q_CANCEL_IMPORT";		// "do you really want to cancel import of tracks" message

		/// <summary>
		/// Resource name is the namespace of the runtime type, not a fixed string, so a subclass in
		/// another namespace would report its own namespace rather than this one.
		/// </summary>
		public override string Resource
		{
			// Keys ending in "_D" pair with the setting key of the same stem and hold its
			// description text.
			get
			{
				return this.GetType().Namespace;
			}
		}

		/// <summary>
		/// A new provider is built on each read; callers that read this property repeatedly get
		/// separate provider instances over the same Resources type.
		/// </summary>
		public override ITranslationProvider Provider
		{
			// Texts come from the Resources class compiled into this plugin, not from files on
			// disk.
			get { return new ResxTranslationProvider(typeof(Resources)); }
		}
	}
}
