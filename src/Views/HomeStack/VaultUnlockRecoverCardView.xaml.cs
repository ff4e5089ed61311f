/*
 * Handles a recovery code field that appears either as a masked PasswordBox or as a plain TextBox.
 * PasswordBox.Password is not bindable, so the code copies the view model's RecoveryCode into the
 * box on DataContext or property changes, and sends user edits back through OnRecoveryCodeChanged.
 * Focus, hover and text events restyle the surrounding border. Clicking the border or toggling
 * visibility focuses whichever field is active, with the caret at the end.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obdavex.ViewModels.HomeStack;

namespace Obdavex.Views.HomeStack;

public partial class VaultUnlockRecoverCardView : UserControl
{
    public VaultUnlockRecoverCardView()
    {
        InitializeComponent();
        DataContextChanged += VaultUnlockRecoverCardView_DataContextChanged;
    }

    private VaultUnlockViewModel? Vm => DataContext as VaultUnlockViewModel;

    private void VaultUnlockRecoverCardView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The subscription moves from the old context to the new one, so only the current object
        // notifies; any INotifyPropertyChanged is accepted, but Vm resolves only a
        // VaultUnlockViewModel.
        if (e.OldValue is INotifyPropertyChanged oldVm) oldVm.PropertyChanged -= Vm_PropertyChanged;
        if (e.NewValue is INotifyPropertyChanged newVm) newVm.PropertyChanged += Vm_PropertyChanged;
        SyncRecoveryCodeBoxFromViewModel();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VaultUnlockViewModel.RecoveryCode)) SyncRecoveryCodeBoxFromViewModel();
    }

    private void SyncRecoveryCodeBoxFromViewModel()
    {
        // Setting Password raises PasswordChanged, which sends the value back to the view model;
        // skipping equal values avoids that round trip. A missing view model clears the box.
        if (RecoveryCodeBox.Password != (Vm?.RecoveryCode ?? string.Empty)) RecoveryCodeBox.Password = Vm?.RecoveryCode ?? string.Empty;
    }

    private static void MovePasswordCaretToEnd(PasswordBox passwordBox)
    {
        // PasswordBox exposes no public caret setter, so its non-public Select(start, length) is
        // called through reflection. If the method is not found, the call does nothing. For a
        // 12-character code the call is Select(12, 0), which puts the caret after the last
        // character.
        var selectMethod = typeof(PasswordBox).GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic);
        selectMethod?.Invoke(passwordBox, new object[] { passwordBox.Password.Length, 0 });
    }

    private bool IsRecoveryCodeFieldFocused()
    {
        return RecoveryCodeBox.IsKeyboardFocused || RecoveryCodeTextBox.IsKeyboardFocused;
    }

    private void FocusActiveRecoveryCodeField()
    {
        if (Vm?.ShowRecoveryCodeText == true)
        {
            RecoveryCodeTextBox.Focus();
            RecoveryCodeTextBox.CaretIndex = RecoveryCodeTextBox.Text?.Length ?? 0;
        }
        else
        {
            RecoveryCodeBox.Focus();
            MovePasswordCaretToEnd(RecoveryCodeBox);
        }
    }

    private void UpdateRecoveryCodeBorder()
    {
        var focused = IsRecoveryCodeFieldFocused();
        RecoveryCodeFieldBorder.Cursor = focused ? Cursors.IBeam : Cursors.Hand;
        // The hover background applies only while unfocused; a focused field keeps the base
        // background and shows a visible border instead.
        RecoveryCodeFieldBorder.Background = RecoveryCodeFieldBorder.IsMouseOver && !focused
            ? (System.Windows.Media.Brush)FindResource("Gray100Brush")
            : (System.Windows.Media.Brush)FindResource("Gray50Brush");
        RecoveryCodeFieldBorder.BorderBrush = focused
            ? (System.Windows.Media.Brush)FindResource("Gray100Brush")
            : System.Windows.Media.Brushes.Transparent;
    }

    private void RecoveryCodeBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        Vm?.OnRecoveryCodeChanged(((PasswordBox)sender).Password);
    }

    private void RecoveryCodeBox_GotFocus(object sender, RoutedEventArgs e) => UpdateRecoveryCodeBorder();

    private void RecoveryCodeBox_LostFocus(object sender, RoutedEventArgs e) => UpdateRecoveryCodeBorder();

    private void RecoveryCodeTextBox_GotFocus(object sender, RoutedEventArgs e) => UpdateRecoveryCodeBorder();

    private void RecoveryCodeTextBox_LostFocus(object sender, RoutedEventArgs e) => UpdateRecoveryCodeBorder();

    private void RecoveryCodeTextBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateRecoveryCodeBorder();

    /// <summary>
    /// Hover styling is skipped while focused; leaving the border recomputes the full state.
    /// </summary>
    private void RecoveryCodeFieldBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        if (!IsRecoveryCodeFieldFocused())
        {
            RecoveryCodeFieldBorder.Cursor = Cursors.Hand;
            RecoveryCodeFieldBorder.Background = (System.Windows.Media.Brush)FindResource("Gray100Brush");
        }
    }

    private void RecoveryCodeFieldBorder_MouseLeave(object sender, MouseEventArgs e) => UpdateRecoveryCodeBorder();

    private void RecoveryCodeFieldBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        FocusActiveRecoveryCodeField();
    }

    private void ToggleRecoveryCode_Click(object sender, RoutedEventArgs e)
    {
        Vm?.ToggleRecoveryCode();
        // Runs after the toggle, so ShowRecoveryCodeText already reflects the new mode and the
        // newly active field receives focus.
        FocusActiveRecoveryCodeField();
        UpdateRecoveryCodeBorder();
    }
}
