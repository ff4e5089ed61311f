using NLog;

namespace Obdavex.Services
{
    /// <summary>Routes the next messages to the vault log instead of the application log.</summary>
    public static class Logger
    {
        public static bool ForVault { get; set; }
    }

    public static class VaultLogger
    {
        private static readonly NLog.Logger VaultLog = LogManager.GetLogger("Vault");
        private static readonly NLog.Logger AppLog = LogManager.GetLogger("Obdavex");

        public static void Error(string message)
        {
            (Logger.ForVault ? VaultLog : AppLog).Error(message);
        }
    }
}
