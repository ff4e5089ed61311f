using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class ServerView : UserControl
    {
        public ServerView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
