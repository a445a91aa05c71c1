/*
 * A bindable item with a fixed zero-based Index, a one-based DisplayNumber (Index 0 shows 1), and
 * an IsActive flag that raises PropertyChanged.
 */
using Prism.Mvvm;

namespace ValraLor.Client.ViewModels;

internal sealed class CarouselIndicatorItem : BindableBase
{
    private bool isActive;

    public CarouselIndicatorItem(int index)
    {
        Index = index;
    }

    public int Index { get; }

    public int DisplayNumber => Index + 1;

    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }
}
