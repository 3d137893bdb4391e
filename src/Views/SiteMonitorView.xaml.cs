/*
 * Code-behind for a user control whose constructor body is empty.
 */
using System.Windows.Controls;

namespace JaldeVik.Views
{
    public partial class SiteMonitorView : UserControl
    {
        public SiteMonitorView()
        {
        }
    }
}
