using System.Windows.Controls;

namespace Obdavex.Views.HomeStack
{
    public partial class VaultUnlockSetNewCardView : UserControl
    {
        public VaultUnlockSetNewCardView()
        {
            // Loads the paired XAML; named elements are null before this runs.
            InitializeComponent();
        }
    }
}
