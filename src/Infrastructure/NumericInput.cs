/*
 * Attached property that limits a TextBox to digits. Enabling it hooks typed-text and paste
 * validation and disables the input method editor, and disabling it unhooks both handlers. Typing
 * and pasting share IsAllDigits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BeltaVex.Infrastructure;

/// <summary>
/// 숫자만 있는 입력창에 적용해 숫자 외 입력을 차단.
/// 숫자(char.IsDigit)만 통과하고 한글/영문은 전부 거부.
/// </summary>
public static class NumericInput
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(NumericInput),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb) return;
        if ((bool)e.NewValue)
        {
            tb.PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(tb, OnPaste);
            // With the input method editor off, composed text such as Hangul cannot be entered.
            InputMethod.SetIsInputMethodEnabled(tb, false);
        }
        else
        {
            tb.PreviewTextInput -= OnPreviewTextInput;
            DataObject.RemovePastingHandler(tb, OnPaste);
        }
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !IsAllDigits(e.Text);
    }

    private static void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes without Unicode text are cancelled, and a pasted "12a" is rejected whole rather
        // than trimmed to "12".
        if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            var s = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            if (!IsAllDigits(s)) e.CancelCommand();
        }
        else e.CancelCommand();
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, including full-width ones, not only 0 to 9;
    /// empty or null input is refused.
    /// </summary>
    private static bool IsAllDigits(string? s) => !string.IsNullOrEmpty(s) && s.All(char.IsDigit);
}
