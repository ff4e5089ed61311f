namespace Obdavex.ViewModels.HomeStack.SettingsStack
{
    /// <summary>Which password the change-password panel changes.</summary>
    public enum PasswordChangeMode
    {
        MasterPassword,
        AccountPassword
    }
}
