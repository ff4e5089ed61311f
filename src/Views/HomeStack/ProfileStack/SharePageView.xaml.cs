/*
 * Code-behind whose copy button puts a fixed share link on the clipboard and briefly confirms the
 * copy with a tooltip above the button.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Obdavex.Views.HomeStack.ProfileStack
{
    public partial class SharePageView : UserControl
    {
        public SharePageView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each click builds a fresh tooltip, opens it immediately and closes it after a 1200
        /// millisecond delay, and the awaited delay keeps the UI thread free meanwhile.
        /// </summary>
        private async void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            string link = "https://share-site.example";
            Clipboard.SetText(link);

            // 👇 Button par tooltip create khey che
            var button = (Button)sender;

            var tooltip = new ToolTip
            {
                Content = "Copied!",
                PlacementTarget = button,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                IsOpen = true
            };

            // 👇 Tooltip button ne attach khey che
            button.ToolTip = tooltip;

            // 👇 1.2 sec pachi tooltip close
            await Task.Delay(1200);

            tooltip.IsOpen = false;
        }
    }
}
