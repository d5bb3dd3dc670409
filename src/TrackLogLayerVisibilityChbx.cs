/*
 * Ribbon checkbox placed at index 5 of SailingTab/MapLayersVisibilityGroup, with a 6-unit left
 * margin. Its label and tooltip are bound to the Value of translation objects for L_TRACK_LOG and
 * T_TRACK_LOG_VISIBILITY, resolved against TH.
 */
using Microsoft.Windows.Controls.Ribbon;
using System;
using System.Windows;
using System.Windows.Data;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.NAVIS.Commons.TrueScreenManagement;
using WELNEVEL.NAVIS.Modules.MapModuleAPI;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.SystemEx.Localization.XamlMarkupExtension;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    public class TrackLogLayerVisibilityChbx : MenuControl
    {
        #region Overrides

        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration
            {
                Path = "SailingTab/MapLayersVisibilityGroup",
                Index = 5,
                MenuType = MenuControlType.Ribbon
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            // The left margin of 6 separates the checkbox from the control before it in the group.
            RibbonCheckBox checkButton = new RibbonCheckBox() { Margin = new Thickness(6, 0, 0, 0) };
            checkButton.SetBinding(RibbonCheckBox.LabelProperty, new Binding("Value") { Source = new TranslationData("L_TRACK_LOG", typeof(TH)) });
            checkButton.SetBinding(RibbonCheckBox.ToolTipProperty, new Binding("Value") { Source = new TranslationData("T_TRACK_LOG_VISIBILITY", typeof(TH)) });

            return checkButton;
        }

        #endregion
    }
}
