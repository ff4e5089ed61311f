/*
 * Limits a TextBox to the ASCII digits 0-9. Setting the attached IsNumericOnly flag wires a
 * typed-text filter and a paste filter, and both share NonDigitRegex. Any input that contains
 * another character is rejected as a whole rather than stripped.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obdavex.Helpers;

/// <summary>
/// Restricts a <see cref="TextBox"/> to digit characters (checks pasted values too).
/// </summary>
public static class NumericTextBoxHelper
{
    /// <summary>
    /// Matches a run of one or more characters outside 0-9, so a single match anywhere rejects the
    /// input: "12a3" matches, "123" does not. Digits from other scripts also count as non-digits.
    /// </summary>
    private static readonly Regex NonDigitRegex = new Regex("[^0-9]+");

    public static readonly DependencyProperty IsNumericOnlyProperty =
        DependencyProperty.RegisterAttached(
            "IsNumericOnly",
            typeof(bool),
            typeof(NumericTextBoxHelper),
            new PropertyMetadata(false, OnIsNumericOnlyChanged));

    public static bool GetIsNumericOnly(DependencyObject obj) => (bool)obj.GetValue(IsNumericOnlyProperty);
    public static void SetIsNumericOnly(DependencyObject obj, bool value) => obj.SetValue(IsNumericOnlyProperty, value);

    private static void OnIsNumericOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox)
            return;

        // Removing before adding keeps exactly one subscription however often the flag is set.
        textBox.PreviewTextInput -= TextBox_PreviewTextInput;
        DataObject.RemovePastingHandler(textBox, TextBox_Pasting);

        if (e.NewValue is true)
        {
            textBox.PreviewTextInput += TextBox_PreviewTextInput;
            DataObject.AddPastingHandler(textBox, TextBox_Pasting);
        }
    }

    private static void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled blocks the typed text, e.g. "-" or "." is dropped; an empty e.Text never
        // matches and passes.
        e.Handled = NonDigitRegex.IsMatch(e.Text);
    }

    private static void TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Cancels pastes that carry no string format at all, such as an image.
        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        string? clipboardText = e.DataObject.GetData(typeof(string)) as string;
        // Rejects rather than filters: pasting "12 34" is cancelled outright, not inserted as
        // "1234", and an empty paste is cancelled too.
        if (string.IsNullOrEmpty(clipboardText) || NonDigitRegex.IsMatch(clipboardText))
            e.CancelCommand();
    }
}
