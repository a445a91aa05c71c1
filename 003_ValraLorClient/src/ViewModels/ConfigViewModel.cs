/*
 * Wraps configuration models in bindable objects for key bindings, key remaps, quick-chat entries
 * and store purchase lines. The key and remap wrappers copy their editable values from the model
 * when built, and setters change only the wrapper's fields, so the source model is not updated by
 * edits. Index is read from the source model on every access. The quick-chat wrapper recomputes
 * its shortcut text whenever its key or modifiers change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using ValraLor.Client.Models;
using ValraLor.Client.Services;
using ValraLor.Client.Utils;
using ValraLor.Client.Views;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace ValraLor.Client.ViewModels;
public sealed class NormalKeyObj : BindableBase
{
    Models.NormalKey source;
    private int key;

    public NormalKeyObj(Models.NormalKey normalKey)
    {
        // The constructor snapshots key and fast; later edits through Key and Fast stay in this
        // wrapper.
        source = normalKey;
        key = source.key;
        fast = source.fast;
    }

    public int Key
    {
        get => key;
        set => SetProperty(ref key, value);
    }
    private bool fast;

    public bool Fast
    {
        get => fast;
        set => SetProperty(ref fast, value);
    }
    public int Index => source.index;
}
public sealed class CustomKeyObj : BindableBase
{
    Models.CustomKey source;
    private int origin;

    public CustomKeyObj(Models.CustomKey ckey)
    {
        source = ckey;
        origin = source.origin;
        @new = source.@new;
    }

    public int Origin
    {
        get => origin;
        set => SetProperty(ref origin, value);
    }
    private int @new;

    public int New
    {
        get => @new;
        set => SetProperty(ref @new, value);
    }
    public int Index => source.index;
}
public sealed class QuickChatObj : BindableBase
{
    private int chatIndex;
    private int key;
    private int modifiers;
    private string content;

    public QuickChatObj(int index, Models.QuickChat quickChat)
    {
        chatIndex = index;
        key = quickChat.key;
        modifiers = quickChat.modifiers;
        // A null content becomes an empty string, so bindings never receive null.
        content = quickChat.content ?? string.Empty;
    }

    public int Index => chatIndex;

    public int Key
    {
        get => key;
        set
        {
            // SetProperty returns true only when the value actually changes, and KeyDisplay has no
            // backing field, so it needs its own change notice here and in Modifiers.
            if (SetProperty(ref key, value))
            {
                RaisePropertyChanged(nameof(KeyDisplay));
            }
        }
    }

    public int Modifiers
    {
        get => modifiers;
        set
        {
            if (SetProperty(ref modifiers, value))
            {
                RaisePropertyChanged(nameof(KeyDisplay));
            }
        }
    }

    public string Content
    {
        get => content;
        set => SetProperty(ref content, value);
    }

    public string KeyDisplay
    {
        get
        {
            // A key of 0 counts as unbound and yields empty text whatever the modifiers are.
            if (Key == 0)
            {
                return string.Empty;
            }

            // Parts keep the fixed order Ctrl, Alt, Shift, then the key; for example, Modifiers
            // 0x0003 gives "Ctrl+Shift+" followed by the formatted key.
            List<string> parts = new(4);
            if ((Modifiers & 0x0002) != 0) parts.Add("Ctrl");
            if ((Modifiers & 0x0004) != 0) parts.Add("Alt");
            if ((Modifiers & 0x0001) != 0) parts.Add("Shift");
            parts.Add(KeyBindingText.FormatKey(Key));
            return string.Join("+", parts);
        }
    }
}
public sealed class StoreBuyLine
{
    public Models.Store Store { get; init; } = new();

    public int OriginalPrice { get; init; }

    public int PayPrice { get; init; }

    public string QuoteToken { get; init; } = string.Empty;

    public long QuoteExpiresAtTimestamp { get; init; }

    /// <summary>
    /// Returns Visible only when the paid price differs from the original, for example 100 against
    /// 80; equal prices return Collapsed.
    /// </summary>
    public Visibility OriginalPriceVisibility
        => OriginalPrice != PayPrice ? Visibility.Visible : Visibility.Collapsed;
}
