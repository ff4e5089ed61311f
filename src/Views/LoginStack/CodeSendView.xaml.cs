/*
 * Code-behind for CodeSendView that only loads its XAML layout and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Obdavex.Views.LoginStack
{
    /// <summary>
    /// CodeSendView.xaml 的交互逻辑
    /// </summary>
    public partial class CodeSendView : UserControl
    {
        public CodeSendView()
        {
            InitializeComponent();
        }
    }
}
