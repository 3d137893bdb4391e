using System.Windows.Controls;

namespace JaldeVik.Views
{
    public partial class MultiDownloaderView : System.Windows.Controls.UserControl
    {
        public MultiDownloaderView()
        {
            InitializeComponent();
        }
    }
}
