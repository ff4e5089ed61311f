using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class ProfileView : UserControl
    {
        public ProfileView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
