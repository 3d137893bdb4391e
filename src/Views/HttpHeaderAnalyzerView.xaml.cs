using System.Windows.Controls;

namespace JaldeVik.Views
{
    public partial class HttpHeaderAnalyzerView : System.Windows.Controls.UserControl
    {
        public HttpHeaderAnalyzerView()
        {
            InitializeComponent();
        }
    }
}
