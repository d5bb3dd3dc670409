/*
 * Builds the ribbon toggle button for track recording and registers it in SailingTab/TrackLogGroup
 * with Index -1. The button shows a 32 px record icon, passes itself as its command parameter, and
 * takes its label from a translation lookup.
 */
using Microsoft.Windows.Controls.Ribbon;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.Commons.TrueScreenManagement;
using WELNEVEL.NAVIS.Modules.MapModuleAPI;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.SystemEx.Localization.XamlMarkupExtension;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    public class ActivateTrackRecordCommandBtn : MenuControl
    {
        #region Overrides

        protected override MenuControlRegistration GetRegistration()
        {
            // The framework reads this to decide where to place the control. The path gives the
            // ribbon tab and group, and MenuType selects the ribbon rather than the footer.
            return new MenuControlRegistration
            {
                Path = "SailingTab/TrackLogGroup",
                Index = -1,
                MenuType = MenuControlType.Ribbon
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            var ribbonBtn = new RibbonToggleButton
            {
                LargeImageSource = new BitmapImage(new Uri("/PassTrackPlugin;component/icons/record_32px.png", UriKind.RelativeOrAbsolute))
            };

            // Because the button is its own command parameter, a command handler receives the
            // control that raised it and can read its checked state.
            ribbonBtn.CommandParameter = ribbonBtn;
            // The label is bound to the Value of the translation object for key L_TRACK_REC,
            // resolved against TH, instead of being set once as plain text.
            ribbonBtn.SetBinding(RibbonButton.LabelProperty, new Binding("Value") { Source = new TranslationData("L_TRACK_REC", typeof(TH)) });
            return ribbonBtn;
        }

        #endregion
    }

}
