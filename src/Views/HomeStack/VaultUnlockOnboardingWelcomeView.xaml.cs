/*
 * Welcome view with no logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack;

public partial class VaultUnlockOnboardingWelcomeView : UserControl
{
    public VaultUnlockOnboardingWelcomeView()
    {
        InitializeComponent();
    }
}
