/*
 * Freezable subclass exposing one dependency property, Data; CreateInstanceCore must return a new
 * instance of this type for cloning and freezing to work.
 */
using System.Windows;

namespace BeltaVex.Infrastructure;

public sealed class BindingProxy : Freezable
{
    protected override Freezable CreateInstanceCore() => new BindingProxy();

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy),
            new UIPropertyMetadata(null));
}
