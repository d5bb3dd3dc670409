/*
 * Builds a ribbon split button for exporting tracks and registers it as a Ribbon-type menu control
 * under the "PlanningTab/ImportExportGroup" path. GetRegistrationControl creates the button and
 * its two menu items, keeps the items in ExportAll and ExportSelected, and returns the button.
 * Each caption is bound to a TranslationData lookup, so the text comes from a localization key
 * instead of a fixed string.
 */
using WELNEVEL.Framework.Rawe.Core;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Windows.Controls.Ribbon;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    /// <summary>
    /// Track export menu button
    /// </summary>
    public class ExportMenuBtn : MenuControl
    {
        /// <summary>
        /// Assigned only inside GetRegistrationControl, so it is null until the control has been
        /// built, and each build replaces it with a new item.
        /// </summary>
        public RibbonMenuItem ExportAll { get; private set; }

        public RibbonMenuItem ExportSelected { get; private set; }

        /// <summary>
        /// Supplies where the control goes: the ribbon path, the Index value as given, and the
        /// Ribbon menu type.
        /// </summary>
        protected override WELNEVEL.Framework.Rawe.Core.MenuControlRegistration GetRegistration()
        {
            return new WELNEVEL.Framework.Rawe.Core.MenuControlRegistration()
            {
                Path = "PlanningTab/ImportExportGroup",
                Index = -1,
                MenuType = WELNEVEL.Framework.Rawe.Core.MenuControlType.Ribbon
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            var exportButton = new Microsoft.Windows.Controls.Ribbon.RibbonSplitButton
            {
                SmallImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/PassTrackPlugin;component/icons/export-track_16px.png", System.UriKind.RelativeOrAbsolute))
            };

            // Binds the label to the "Value" property of the translation for "L_EXPORT_TRACK", so
            // the caption changes with the translation data rather than being set once.
            exportButton.SetBinding(RibbonButton.LabelProperty, new System.Windows.Data.Binding("Value")
            {
                Source = new WELNEVEL.SystemEx.Localization.XamlMarkupExtension.TranslationData("L_EXPORT_TRACK", typeof(TH))
            });

            this.ExportAll = new RibbonMenuItem
            {
                ImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/PassTrackPlugin;component/icons/export-track_16px.png", System.UriKind.RelativeOrAbsolute)),
                Header = "Export all",
            };

            // SetBinding replaces the literal "Export all" header set just above, so the
            // translated value is what is shown.
            this.ExportAll.SetBinding(RibbonMenuItem.HeaderProperty, new System.Windows.Data.Binding("Value")
            {
                Source = new WELNEVEL.SystemEx.Localization.XamlMarkupExtension.TranslationData("L_EXPORT_ALL", typeof(TH))
            });

            this.ExportSelected = new Microsoft.Windows.Controls.Ribbon.RibbonMenuItem
            {
                ImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/PassTrackPlugin;component/icons/export-track-sel_16px.png", System.UriKind.RelativeOrAbsolute))
            };

            this.ExportSelected.SetBinding(RibbonMenuItem.HeaderProperty, new System.Windows.Data.Binding("Value")
            {
                Source = new WELNEVEL.SystemEx.Localization.XamlMarkupExtension.TranslationData("L_EXPORT_SELECTED", typeof(TH))
            });

            // Items appear in the drop-down in the order they are added: export all first, then
            // export selected.
            exportButton.Items.Add(this.ExportAll);
            exportButton.Items.Add(this.ExportSelected);

            return exportButton;
        }
    }
}
