// Stand-in for the old ribbon library (Microsoft.Windows.Controls.Ribbon): each control is an
// empty subclass of the one of the same name in the framework's own System.Windows.Controls.Ribbon,
// which does the work.
namespace Microsoft.Windows.Controls.Ribbon
{
    public class RibbonButton : System.Windows.Controls.Ribbon.RibbonButton
    {
    }

    public class RibbonToggleButton : System.Windows.Controls.Ribbon.RibbonToggleButton
    {
    }

    public class RibbonSplitButton : System.Windows.Controls.Ribbon.RibbonSplitButton
    {
    }

    public class RibbonMenuItem : System.Windows.Controls.Ribbon.RibbonMenuItem
    {
    }

    public class RibbonCheckBox : System.Windows.Controls.Ribbon.RibbonCheckBox
    {
    }

    public class RibbonGroup : System.Windows.Controls.Ribbon.RibbonGroup
    {
    }
}
