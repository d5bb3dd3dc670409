/*
 * Footer toggle button, exported through MEF, that shows or hides the track manager window. The
 * window and the control manager are field imports, so they must be composed before
 * GetRegistrationControl is called. The button's checked state follows the window's
 * IsWindowVisible in both directions, and its tooltip follows the window's TrackRecordingTooltip.
 */
using WELNEVEL.NAVIS.Commons.TrueScreenManagement;
using System;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using WELNEVEL.NAVIS.Commons;
using WELNEVEL.Framework.Rawe.Core;
using WELNEVEL.SystemEx.WPF;

namespace WELNEVEL.NAVIS.Plugins.PassTrackPlugin
{
    [Export]
    public class ShowTracklogWindowButton : MenuControl
    {
        #region Imports / Exports

        [Import]
        private TrackManagerWindow _window;
        
        [Import]
        private IControlManager _controlManager;

        #endregion

        #region MenuControl

        protected override MenuControlRegistration GetRegistration()
        {
            // No Path is given. The button is placed in the footer at index 23.
            return new MenuControlRegistration
            {
                Index = 23,
                MenuType = MenuControlType.Footer
            };
        }

        protected override System.Windows.FrameworkElement GetRegistrationControl()
        {
            var button = new ToggleButton
            {
                Content = new Image { Source = new BitmapImage(new Uri("/PassTrackPlugin;component/icons/tracklog_32.png", UriKind.RelativeOrAbsolute)) },
                CommandParameter = true
            };

            // Two-way binding with the PropertyChanged trigger writes each click straight back to
            // IsWindowVisible. Closing the window elsewhere also unchecks the button.
            button.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsWindowVisible") { Source = _window, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            // The command ignores its parameter and always passes false to ChangeWindowVisibility
            // for the imported window.
            button.Command = new RelayCommand(param =>
            {
                _controlManager.ChangeWindowVisibility(_window, false);
            }); 
            // The tooltip is one-way, read from the window's TrackRecordingTooltip.
            button.SetBinding(System.Windows.Controls.Primitives.ToggleButton.ToolTipProperty, new System.Windows.Data.Binding("TrackRecordingTooltip") { Source = _window, Mode = System.Windows.Data.BindingMode.OneWay });
            return button;
        }
        #endregion
    }
}
