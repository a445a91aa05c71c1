/*
 * Holds the per-row state of the HUD key list, one row type for fixed keys (key plus a fast flag)
 * and one for custom origin-to-target mappings. Each editable or pointer property calls the
 * owner's changed callback only when its value actually changes, because SetProperty reports no-op
 * assignments. Text properties are derived, so every property that affects them raises their
 * change explicitly. Capturing flags swap a side's text for a prompt while a key is awaited.
 * SetPointer and ClearPointer keep hover on at most one part of a row.
 */
using System;
using Prism.Mvvm;

namespace ValraLor.Client.ViewModels;

/// <summary>
/// Row for one fixed key: Index and Label are set once, Key and Fast are editable, and the other
/// flags track pointer and capture state.
/// </summary>
public sealed class GameplayHudNormalKeyItem : BindableBase
{
    private readonly Action changed;
    private int key;
    private bool fast;
    private bool isKeyHovered;
    private bool isFastHovered;
    private bool isPressed;
    private bool isCapturing;

    public GameplayHudNormalKeyItem(int index, string label, int key, bool fast, Action changed)
    {
        Index = index;
        Label = label;
        this.key = key;
        this.fast = fast;
        this.changed = changed;
    }

    public int Index { get; }

    public string Label { get; }

    public int Key
    {
        get => key;
        set
        {
            // An unchanged value returns early, so neither KeyText nor the owner's changed
            // callback fires for a no-op assignment.
            if (!SetProperty(ref key, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(KeyText));
            changed();
        }
    }

    /// <summary>
    /// While capturing, the prompt text replaces the formatted key, which is why IsCapturing also
    /// raises KeyText.
    /// </summary>
    public string KeyText => IsCapturing ? "请按键…" : GameplayHudViewModel.FormatVirtualKey(Key);

    public bool Fast
    {
        get => fast;
        set
        {
            if (!SetProperty(ref fast, value))
            {
                return;
            }

            changed();
        }
    }

    public bool IsKeyHovered
    {
        get => isKeyHovered;
        private set
        {
            if (SetProperty(ref isKeyHovered, value))
            {
                changed();
            }
        }
    }

    public bool IsFastHovered
    {
        get => isFastHovered;
        private set
        {
            if (SetProperty(ref isFastHovered, value))
            {
                changed();
            }
        }
    }

    public bool IsPressed
    {
        get => isPressed;
        private set
        {
            if (SetProperty(ref isPressed, value))
            {
                changed();
            }
        }
    }

    public bool IsCapturing
    {
        get => isCapturing;
        set
        {
            if (!SetProperty(ref isCapturing, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(KeyText));
            changed();
        }
    }

    /// <summary>
    /// Hover lands on exactly one part: fastPart true hovers the fast toggle, false the key; each
    /// flag that actually changes calls changed, so one call can trigger it up to three times.
    /// </summary>
    public void SetPointer(bool fastPart, bool pressed)
    {
        IsKeyHovered = !fastPart;
        IsFastHovered = fastPart;
        IsPressed = pressed;
    }

    public void ClearPointer()
    {
        IsKeyHovered = false;
        IsFastHovered = false;
        IsPressed = false;
    }
}

/// <summary>
/// Row for a custom mapping from Origin to Target, with separate hover and capture flags for each
/// side; Label is a fixed prefix followed by Index, so Index 2 ends in 2.
/// </summary>
public sealed class GameplayHudCustomKeyItem : BindableBase
{
    private readonly Action changed;
    private int origin;
    private int target;
    private bool isOriginHovered;
    private bool isTargetHovered;
    private bool isPressed;
    private bool isOriginCapturing;
    private bool isTargetCapturing;

    public GameplayHudCustomKeyItem(int index, int origin, int target, Action changed)
    {
        Index = index;
        this.origin = origin;
        this.target = target;
        this.changed = changed;
    }

    public int Index { get; }

    public string Label => $"映射 {Index}";

    public int Origin
    {
        get => origin;
        set
        {
            if (!SetProperty(ref origin, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(OriginText));
            changed();
        }
    }

    public int Target
    {
        get => target;
        set
        {
            if (!SetProperty(ref target, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(TargetText));
            changed();
        }
    }

    public string OriginText => IsOriginCapturing ? "请按键…" : GameplayHudViewModel.FormatVirtualKey(Origin);

    public string TargetText => IsTargetCapturing ? "请按键…" : GameplayHudViewModel.FormatVirtualKey(Target);

    public bool IsOriginHovered
    {
        get => isOriginHovered;
        private set
        {
            if (SetProperty(ref isOriginHovered, value))
            {
                changed();
            }
        }
    }

    public bool IsTargetHovered
    {
        get => isTargetHovered;
        private set
        {
            if (SetProperty(ref isTargetHovered, value))
            {
                changed();
            }
        }
    }

    public bool IsPressed
    {
        get => isPressed;
        private set
        {
            if (SetProperty(ref isPressed, value))
            {
                changed();
            }
        }
    }

    /// <summary>
    /// Origin and Target capture are independent; each only swaps its own side's text for the
    /// prompt.
    /// </summary>
    public bool IsOriginCapturing
    {
        get => isOriginCapturing;
        set
        {
            if (!SetProperty(ref isOriginCapturing, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(OriginText));
            changed();
        }
    }

    public bool IsTargetCapturing
    {
        get => isTargetCapturing;
        set
        {
            if (!SetProperty(ref isTargetCapturing, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(TargetText));
            changed();
        }
    }

    /// <summary>
    /// targetPart true hovers Target and clears the Origin hover; false does the reverse.
    /// </summary>
    public void SetPointer(bool targetPart, bool pressed)
    {
        IsOriginHovered = !targetPart;
        IsTargetHovered = targetPart;
        IsPressed = pressed;
    }

    /// <summary>
    /// Clears all three flags; each calls changed only if it was set.
    /// </summary>
    public void ClearPointer()
    {
        IsOriginHovered = false;
        IsTargetHovered = false;
        IsPressed = false;
    }
}
