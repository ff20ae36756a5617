/*
 * Observable toast entry with fixed text, an error flag, and a closing flag that bindings can
 * watch.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BeltaVex.Models;

/// <summary>화면 하단 토스트 한 건.</summary>
public partial class ToastMessage : ObservableObject
{
    [ObservableProperty] private bool   _isClosing;
    public string Text  { get; init; } = string.Empty;
    public bool   IsError { get; init; }
}
