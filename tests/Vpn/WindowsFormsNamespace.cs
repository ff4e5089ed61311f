// VpnManager.cs imports System.Windows.Forms but uses nothing from it; this empty namespace lets it
// compile by link on net10.0, where Windows Forms is not available.
namespace System.Windows.Forms { }
