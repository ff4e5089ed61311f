namespace Obdavex.ViewModels.HomeStack
{
    /// <summary>Which results the home search shows.</summary>
    public enum SearchScope
    {
        All,
        VpnServer,
        PasswordVault
    }

    public delegate void VaultUnlockedHandler();

    public delegate void VaultBackToVpnHandler();
}
