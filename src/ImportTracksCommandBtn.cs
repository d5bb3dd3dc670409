/*
 * Builds a plain (non-toggle) ribbon button for importing tracks and registers it in
 * PlanningTab/ImportExportGroup with Index -1. The button uses a small 16 px icon, passes itself
 * as its command parameter, and binds both its label and its tooltip to translation lookups.
 */
using Microsoft.Windows.Controls.Ribbon;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.Commons.TrueScreenManagement;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.SystemEx.Localization.XamlMarkupExtension;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    public class ImportTracksCommandBtn : MenuControl
    {
        #region Overrides

        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration
            {
                Path = "PlanningTab/ImportExportGroup",
                Index = -1,
                MenuType = MenuControlType.Ribbon
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            // SmallImageSource is set instead of LargeImageSource, so the ribbon has only a small
            // icon for this button.
            var ribbonBtn = new RibbonButton
            {
                SmallImageSource = new BitmapImage(new Uri("/PassTrackPlugin;component/icons/import-track_16px.png", UriKind.RelativeOrAbsolute))
            };

            // The button is its own command parameter, so a command handler can identify the
            // control that raised it.
            ribbonBtn.CommandParameter = ribbonBtn;
            ribbonBtn.SetBinding(RibbonButton.LabelProperty, new Binding("Value") { Source = new TranslationData("L_IMPORT_TRACK", typeof(TH)) });
            // The tooltip uses key TT_IMPORT_TRACK and the label uses L_IMPORT_TRACK. Both are
            // bound to the translation object's Value rather than set as copied strings.
            ribbonBtn.SetBinding(RibbonButton.ToolTipProperty, new Binding("Value") { Source = new TranslationData("TT_IMPORT_TRACK", typeof(TH)) });

            return ribbonBtn;
        }

        #endregion
    }

}
