/*
 * Code-behind that only loads this user control's markup.
 */
using System.Windows.Controls;

namespace JaldeVik.Views
{
    public partial class SavedVideosView : UserControl
    {
        public SavedVideosView()
        {
            InitializeComponent();
        }
    }
}
