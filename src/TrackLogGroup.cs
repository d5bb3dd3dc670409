/*
 * Registers an empty ribbon group under "SailingTab" as a Standard menu control, using the Index
 * value as given. The group gets a large icon, is named after the runtime type, and its header is
 * bound to the translation for "L_TRACK_LOG".
 */
using WELNEVEL.Framework.Rawe.Core;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Windows.Controls.Ribbon;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    /// <summary>
    /// Track menu group
    /// </summary>
    public class TrackLogGroup : MenuControl
    {
        protected override WELNEVEL.Framework.Rawe.Core.MenuControlRegistration GetRegistration()
        {
            return new WELNEVEL.Framework.Rawe.Core.MenuControlRegistration()
            {
                Path = "SailingTab",
                Index = 999,
                MenuType = WELNEVEL.Framework.Rawe.Core.MenuControlType.Standard
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            // Name uses the runtime type, so a subclass would give the group that subclass's name.
            var groupControl = new Microsoft.Windows.Controls.Ribbon.RibbonGroup
            {
                LargeImageSource = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"/PassTrackPlugin;component/icons/record_32px.png", System.UriKind.RelativeOrAbsolute)),
                Name = this.GetType().Name
            };

            groupControl.SetBinding(RibbonGroup.HeaderProperty, new System.Windows.Data.Binding("Value")
            {
                Source = new WELNEVEL.SystemEx.Localization.XamlMarkupExtension.TranslationData("L_TRACK_LOG", typeof(TH))
            });

            return groupControl;
        }
    }
}
