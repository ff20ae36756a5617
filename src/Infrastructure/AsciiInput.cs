/*
 * Attached property that restricts a TextBox to printable ASCII without spaces. Turning it on
 * hooks typed-text and paste checks and turns off the input method editor, and turning it off
 * unhooks the two checks. Both checks share IsAllAscii.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BeltaVex.Infrastructure;

/// <summary>
/// 공백을 제외한 출력 가능 ASCII 만 입력 허용하는 Attached Property (아이디·비밀번호용).
/// 한글 입력 시도를 차단 — PreviewTextInput 에서 ASCII 33~126 외 문자 거부.
/// </summary>
public static class AsciiInput
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(AsciiInput),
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
            // With the input method editor off, composed non-Latin text cannot reach the box at
            // all.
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
        e.Handled = !IsAllAscii(e.Text);
    }

    private static void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes that carry no Unicode text format are cancelled outright, and text pastes are
        // accepted or rejected whole.
        if (e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            var s = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            if (!IsAllAscii(s)) e.CancelCommand();
        }
        else e.CancelCommand();
    }

    /// <summary>
    /// Codes 33 to 126 exclude space (32) and control characters, and an empty or null string
    /// counts as invalid, so "ab!" passes while "a b" is rejected.
    /// </summary>
    private static bool IsAllAscii(string? s) =>
        !string.IsNullOrEmpty(s) && s.All(c => c >= 33 && c <= 126);
}
