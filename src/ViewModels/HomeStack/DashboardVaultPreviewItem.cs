/*
 * A plain settable property bag with no logic or change notification. Its creator must keep
 * HasIcon consistent with IconPath and LucideIcon, since nothing here derives one from another.
 */
using MahApps.Metro.IconPacks;

namespace Obdavex.ViewModels.HomeStack
{
    public class DashboardVaultPreviewItem
    {
        public string Title { get; set; }
        public string Username { get; set; }
        public string LastUsedText { get; set; }
        public string TypeLabel { get; set; }
        public PackIconLucideKind LucideIcon { get; set; }
        public string IconPath { get; set; }
        public bool HasIcon { get; set; }
        public string Initial { get; set; }
    }
}
