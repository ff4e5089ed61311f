/*
 * Holds one shared link's identifiers, item name, public URL and expiry label as strings that
 * start empty; setting them raises no change notifications.
 */
using Caliburn.Micro;

namespace Obdavex.ViewModels.HomeStack
{
    public class SecureShareLinkItem : PropertyChangedBase
    {
        public string ShareUuid { get; set; } = string.Empty;
        public string ItemUuid { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public string PublicUrl { get; set; } = string.Empty;
        public string ExpiresLabel { get; set; } = string.Empty;
    }
}
