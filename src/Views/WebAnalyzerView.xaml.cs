using System.Windows.Controls;

namespace JaldeVik.Views
{
    public partial class WebAnalyzerView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML layout. No logic lives here.
        /// </summary>
        public WebAnalyzerView()
        {
            InitializeComponent();
        }
    }
}
