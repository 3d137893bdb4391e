using System.Windows.Controls;

namespace JaldeVik.Views
{
    public partial class SiteMonitorView : System.Windows.Controls.UserControl
    {
        public SiteMonitorView()
        {
        }
    }
}
