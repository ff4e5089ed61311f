/*
 * Code-behind for the loading card; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack;

public partial class VaultUnlockLoadingCardView : UserControl
{
    public VaultUnlockLoadingCardView()
    {
        InitializeComponent();
    }
}
