/*
 * Hosts the downloader panel, giving each new instance its own fresh view model as data context.
 */
using System.Windows.Controls;
using JaldeVik.ViewModels;

namespace JaldeVik.Panels
{
    public partial class YouTubeDownloaderView : UserControl
    {
        public YouTubeDownloaderView()
        {
            InitializeComponent();
            DataContext = new YouTubeDownloaderViewModel();
        }
    }
}
