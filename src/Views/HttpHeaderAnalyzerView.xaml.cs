/*
 * Code-behind that only loads this user control's markup.
 */
using System.Windows.Controls;

namespace JaldeVik.Views
{
    public partial class HttpHeaderAnalyzerView : UserControl
    {
        public HttpHeaderAnalyzerView()
        {
            InitializeComponent();
        }
    }
}
