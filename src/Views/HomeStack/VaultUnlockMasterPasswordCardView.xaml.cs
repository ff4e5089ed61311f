/*
 * Keeps the card's PasswordBox in step with VaultUnlockViewModel.MasterPassword, since
 * PasswordBox.Password is not bindable: typing goes to OnMasterPasswordChanged, and MasterPassword
 * change notifications are copied back into the box. The change handler moves from the old to the
 * new view model whenever DataContext changes. A PasswordBox and a TextBox share one bordered
 * field; ShowMasterPwText decides which one gets focus, and focus and hover decide the border's
 * cursor, fill and outline. Enter calls ContinueMaster when the view model is not busy.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack;

public partial class VaultUnlockMasterPasswordCardView : UserControl
{
    public VaultUnlockMasterPasswordCardView()
    {
        InitializeComponent();
        DataContextChanged += VaultUnlockMasterPasswordCardView_DataContextChanged;
    }

    private VaultUnlockViewModel? Vm => DataContext as VaultUnlockViewModel;

    private void VaultUnlockMasterPasswordCardView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyPropertyChanged oldVm)
            oldVm.PropertyChanged -= Vm_PropertyChanged;

        if (e.NewValue is INotifyPropertyChanged newVm)
            newVm.PropertyChanged += Vm_PropertyChanged;

        // Copies the new view model's password into the box at once, or clears the box when the
        // context is not a VaultUnlockViewModel.
        SyncPasswordBoxFromViewModel();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VaultUnlockViewModel.MasterPassword))
        {
            SyncPasswordBoxFromViewModel();
        }
    }

    private void SyncPasswordBoxFromViewModel()
    {
        // Comparing first skips the write when the box already matches; writing Password raises
        // PasswordChanged, which would send the same value back through OnMasterPasswordChanged.
        if (MasterPwBox.Password != (Vm?.MasterPassword ?? string.Empty))
            MasterPwBox.Password = Vm?.MasterPassword ?? string.Empty;
    }

    private static void MovePasswordCaretToEnd(PasswordBox passwordBox)
    {
        // PasswordBox has no public caret API, so its non-public Select(start, length) is called
        // by reflection with start at the password length and length 0, putting the caret at the
        // end; if the method is not found, nothing happens.
        var selectMethod = typeof(PasswordBox).GetMethod("Select", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        selectMethod?.Invoke(passwordBox, [passwordBox.Password.Length, 0]);
    }

    private bool IsMasterPasswordFieldFocused()
    {
        return MasterPwBox.IsKeyboardFocused || MasterPwTextBox.IsKeyboardFocused;
    }

    private void FocusActiveMasterPasswordField()
    {
        if (Vm?.ShowMasterPwText ?? false)
        {
            MasterPwTextBox.Focus();
            MasterPwTextBox.CaretIndex = MasterPwTextBox.Text?.Length ?? 0;
        }
        else
        {
            MasterPwBox.Focus();
            MovePasswordCaretToEnd(MasterPwBox);
        }
    }

    private void UpdateMasterPasswordBorder()
    {
        // hasValue is true when either field holds keyboard focus, whatever its text: a focused
        // field gets an I-beam and a Gray100 outline, an unfocused one a hand cursor, no outline,
        // and Gray100 fill only while hovered.
        var hasValue = IsMasterPasswordFieldFocused();

        MasterPasswordFieldBorder.Cursor = hasValue ? Cursors.IBeam : Cursors.Hand;
        MasterPasswordFieldBorder.Background = !hasValue && MasterPasswordFieldBorder.IsMouseOver
            ? (Brush)FindResource("Gray100Brush")
            : (Brush)FindResource("Gray50Brush");
        MasterPasswordFieldBorder.BorderBrush = hasValue
            ? (Brush)FindResource("Gray100Brush")
            : System.Windows.Media.Brushes.Transparent;
    }

    private void MasterPwBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Without a VaultUnlockViewModel, typed text stays only in the box.
        if (Vm == null)
            return;

        Vm.OnMasterPasswordChanged(((PasswordBox)sender).Password);
    }

    private void MasterPwBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is ignored unless the view model reports IsNotBusy.
        if (e.Key == Key.Return && DataContext is VaultUnlockViewModel vm && vm.IsNotBusy)
        {
            vm.ContinueMaster();
        }
    }

    private void MasterPwBox_GotFocus(object sender, RoutedEventArgs e) => UpdateMasterPasswordBorder();

    private void MasterPwBox_LostFocus(object sender, RoutedEventArgs e) => UpdateMasterPasswordBorder();

    private void MasterPwTextBox_GotFocus(object sender, RoutedEventArgs e) => UpdateMasterPasswordBorder();

    private void MasterPwTextBox_LostFocus(object sender, RoutedEventArgs e) => UpdateMasterPasswordBorder();

    private void MasterPwTextBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateMasterPasswordBorder();

    private void MasterPasswordFieldBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // While a field is focused, hovering keeps the focused look.
        if (!IsMasterPasswordFieldFocused())
        {
            MasterPasswordFieldBorder.Cursor = Cursors.Hand;
            MasterPasswordFieldBorder.Background = (Brush)FindResource("Gray100Brush");
        }
    }

    private void MasterPasswordFieldBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        UpdateMasterPasswordBorder();
    }

    private void MasterPasswordFieldBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        FocusActiveMasterPasswordField();
    }

    private void ToggleMasterPw_Click(object sender, RoutedEventArgs e)
    {
        // Toggling first lets FocusActiveMasterPasswordField pick the field matching the new
        // ShowMasterPwText; the border is refreshed after focus has moved.
        Vm?.ToggleMasterPw();
        FocusActiveMasterPasswordField();
        UpdateMasterPasswordBorder();
    }
}
