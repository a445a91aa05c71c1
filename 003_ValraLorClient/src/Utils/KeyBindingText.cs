namespace ValraLor.Client.Utils;

/// <summary>
/// Display text for Windows virtual-key codes in key bindings, and the reason a key cannot be
/// bound. Modifier bits follow the settings: 1 Shift, 2 Ctrl, 4 Alt.
/// </summary>
internal static class KeyBindingText
{
    private static readonly Dictionary<int, string> Names = new()
    {
        [0x01] = "鼠标左键", [0x02] = "鼠标右键", [0x04] = "鼠标中键", [0x05] = "鼠标侧键1", [0x06] = "鼠标侧键2",
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x10] = "Shift", [0x11] = "Ctrl", [0x12] = "Alt",
        [0x13] = "Pause", [0x14] = "CapsLock", [0x1B] = "Esc", [0x20] = "空格",
        [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End", [0x24] = "Home",
        [0x25] = "←", [0x26] = "↑", [0x27] = "→", [0x28] = "↓",
        [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete",
        [0x5B] = "左Win", [0x5C] = "右Win", [0x5D] = "菜单键",
        [0x6A] = "小键盘*", [0x6B] = "小键盘+", [0x6D] = "小键盘-", [0x6E] = "小键盘.", [0x6F] = "小键盘/",
        [0x90] = "NumLock", [0x91] = "ScrollLock",
        [0xA0] = "左Shift", [0xA1] = "右Shift", [0xA2] = "左Ctrl", [0xA3] = "右Ctrl", [0xA4] = "左Alt", [0xA5] = "右Alt",
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/", [0xC0] = "`",
        [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };

    public static string FormatKey(int virtualKey) => virtualKey switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
        >= 0x60 and <= 0x69 => "小键盘" + (virtualKey - 0x60),
        >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x6F),
        _ => Names.TryGetValue(virtualKey, out var name) ? name : $"0x{virtualKey:X2}"
    };

    /// <summary>Explains why the key, or the chord with these modifiers, is refused.</summary>
    public static string ReservedKeyMessage(int virtualKey, int modifiers = 0)
    {
        if ((modifiers & 4) != 0 && virtualKey is 0x09 or 0x20 or 0x73)
            return $"系统保留：Alt+{FormatKey(virtualKey)} 是系统快捷键，请换一个组合。";
        return virtualKey switch
        {
            <= 0 or > 0xFF => "无法识别该按键，请换一个按键。",
            >= 0x01 and <= 0x06 => "系统保留：鼠标按键不能用作绑定键。",
            0x1B => "系统保留：Esc 用于取消和打开游戏菜单。",
            0x76 => "系统保留：F7 用于打开或关闭平台游戏面板。",
            0x77 or 0x79 => $"系统保留：{FormatKey(virtualKey)} 是魔兽争霸的菜单键。",
            0x0D => "系统保留：Enter 用于游戏内聊天。",
            0x08 or 0x2E => $"系统保留：{FormatKey(virtualKey)} 用于清除绑定。",
            0x10 or 0x11 or 0x12 or >= 0xA0 and <= 0xA5 => "系统保留：Shift、Ctrl、Alt 只能作为组合键的修饰键。",
            0x5B or 0x5C or 0x5D => $"系统保留：{FormatKey(virtualKey)} 用于系统快捷操作。",
            0x21 or 0x22 or 0x23 or 0x24 or 0x2D => $"系统保留：{FormatKey(virtualKey)} 是魔兽争霸的视角键。",
            _ => $"系统保留：{FormatKey(virtualKey)} 不能用作绑定键。"
        };
    }
}
