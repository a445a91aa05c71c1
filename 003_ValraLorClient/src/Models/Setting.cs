/*
 * Holds the player's saved game-launch settings as a bindable model persisted through FreeSql. The
 * backing fields carry the defaults, and the persisted properties read and write them. Several
 * setters also raise change events for derived properties marked IsIgnore, which are computed on
 * read and not stored. Window mode and the mouse-lock preference together decide
 * EffectiveLockMouse, so a change to either one notifies it.
 */
using System.ComponentModel.DataAnnotations;
using FreeSql.DataAnnotations;
using Prism.Mvvm;

namespace ValraLor.Client.Models;

public sealed class Setting : BindableBase
{
    // 保留 id 作为历史配置主键。自定义墙纸已经从客户端移除，
    // 但数据库表结构仍沿用这个字段。
    private int Id = 0;
    private string Path127 = string.Empty;
    private int Window = 0;
    private bool Top = false;
    private int GraphicsQuality = 2;                       // 图形质量预设：1 低 / 2 高。
    private int RenderMode = 1;                        // 渲染模式：1 OpenGL（默认），2 DirectX。
    private bool LockMouse = true;                   // 无边框始终激活；该字段只保留用户窗口模式下的原始鼠标锁定偏好。
    private bool DisplayHealth = true;               // 显示英雄统计。
    private string Screen = "1280X720";               // 遗留兼容字段；9.x HUD 工程本身自动取当前显示器分辨率。
    private bool AltEnter = false;                    // 窗口化 Alt+Enter 全屏，默认关闭避免 winREG 工具残留。
    private int Exist = 0;
    private int SightRate = 1650;                  // 原项目初始视距（可调整）
    private bool PlatformWindowSizeInitialized;
    private int PlatformWindowWidth;
    private int PlatformWindowHeight;
    // 迁移自 Switch.SavedSetting（FreeSql 持久化的字段）
    [Column(IsPrimary = true)]
    public int id
    {
        get => Id;
        set => SetProperty(ref Id, value);
    }
    /// <summary>
    /// save, auto and roomSkinResourceKey are plain auto-properties and raise no change
    /// notifications.
    /// </summary>
    public bool save { get; set; }

    public bool auto { get; set; } = false;

    public string path127
    {
        get => Path127;
        set => SetProperty(ref Path127, value);
    }

    public int window
    {
        get => Window;
        set
        {
            // 数据库必须始终只保存两种玩家可选择模式：
            // 0 = 无边框全屏，1 = 窗口化。真正的独占全屏不再写入设置。
            int normalizedMode = value is >= 0 and <= 1 ? value : 0;
            if (SetProperty(ref Window, normalizedMode))
            {
                RaisePropertyChanged(nameof(WindowMode));
                RaisePropertyChanged(nameof(IsWindowedMode));
                RaisePropertyChanged(nameof(EffectiveLockMouse));
            }
        }
    }

    [Column(IsIgnore = true)]
    public GameWindowMode WindowMode => (GameWindowMode)Window;

    [Column(IsIgnore = true)]
    public bool IsWindowedMode => WindowMode == GameWindowMode.Windowed;

    // 图形质量预设 1 低 / 2 高；HUD 9.x 初始下发后由游戏内置 Esc 菜单接管画质切换。
    public int graphicsQuality
    {
        get => GraphicsQuality;
        set => SetProperty(ref GraphicsQuality, value);
    }

    // 渲染模式 1 OpenGL / 2 DirectX；修改后需重启游戏生效。
    public int renderMode
    {
        get => RenderMode;
        set
        {
            if (SetProperty(ref RenderMode, value))
            {
                RaisePropertyChanged(nameof(RenderModeSelection));
                RaisePropertyChanged(nameof(SelectedRenderMode));
            }
        }
    }

    [Column(IsIgnore = true)]
    public int RenderModeSelection
    {
        // Maps the stored mode to a two-choice index, where OpenGL gives 1 and anything else gives
        // 0. Setting 1 stores renderMode 1 and any other index stores 2, so index 0 means DirectX.
        get => SelectedRenderMode == GameRenderMode.OpenGL ? 1 : 0;
        set => renderMode = value == 1 ? 1 : 2;
    }

    /// <summary>
    /// Only a stored 1 counts as OpenGL; any other value, such as 0 or 3, reads as DirectX.
    /// </summary>
    [Column(IsIgnore = true)]
    public GameRenderMode SelectedRenderMode => renderMode == 1
        ? GameRenderMode.OpenGL
        : GameRenderMode.DirectX;

    // 用户保存的鼠标锁定偏好。无边框/独占全屏运行时始终有效，不能被写成 false。
    public bool lockMouse
    {
        get => LockMouse;
        set
        {
            if (SetProperty(ref LockMouse, value))
            {
                RaisePropertyChanged(nameof(EffectiveLockMouse));
            }
        }
    }

    [Column(IsIgnore = true)]
    public bool EffectiveLockMouse
    {
        // Borderless fullscreen always reports true, whatever the stored preference is.
        get => WindowMode == GameWindowMode.BorderlessFullscreen || LockMouse;
        set
        {
            // Writes are accepted only in windowed mode. Otherwise the value is dropped, so the
            // saved preference is not overwritten while the lock is forced.
            if (IsWindowedMode)
            {
                // Goes through lockMouse so that EffectiveLockMouse is notified as well.
                lockMouse = value;
            }
        }
    }

    public bool top
    {
        get => Top;
        set => SetProperty(ref Top, value);
    }

    // 显示英雄统计。
    public bool displayHealth
    {
        get => DisplayHealth;
        set => SetProperty(ref DisplayHealth, value);
    }

    // 遗留字段仅用于客户端/数据库兼容；运行时使用当前系统主显示器分辨率。
    public string screen
    {
        get => Screen;
        set => SetProperty(ref Screen, value);
    }

    // 窗口化 Alt+Enter 全屏，默认关闭以避免 winREG 工具残留污染。
    public bool altEnter
    {
        get => AltEnter;
        set => SetProperty(ref AltEnter, value);
    }

    public int exist
    {
        get => Exist;
        set => SetProperty(ref Exist, value);
    }

    // 初始化默认视距。
    // 目前保留设计范围 [1650, 3900]，实际生效值最终由 HUD 内置的原生视角菜单决定。
    // 进入游戏后的调整由 HUD 内置标准 War3.exe 9.x 视角菜单接管。
    public int sightRate
    {
        get => SightRate;
        // Clamps before comparing, so 1000 stores 1650 and 5000 stores 3900. A value that clamps
        // to the current one raises no notification.
        set => SetProperty(ref SightRate, Math.Clamp(value, 1650, 3900));
    }

    // 角色内存压缩回退开关。standard 25/26 + winREG HUD 不支持；保留接口返回
    // false 以免旧调用链读取到编译期常量，未来做差异化回退时也只需修改这里。
    public bool clearMem
    {
        // Always reads false, and the setter discards any value, so persisting or binding it has
        // no effect.
        get => false;
        set { }
    }

    public string? roomSkinResourceKey { get; set; } = string.Empty;

    // 首次将游戏窗口接管到平台工作区后记录实际运行窗口尺寸；
    // 后续重新打开客户端时恢复该尺寸，避免每次登录都强制覆盖窗口。
    public bool platformWindowSizeInitialized
    {
        get => PlatformWindowSizeInitialized;
        set => SetProperty(ref PlatformWindowSizeInitialized, value);
    }

    public int platformWindowWidth
    {
        get => PlatformWindowWidth;
        set => SetProperty(ref PlatformWindowWidth, value);
    }

    public int platformWindowHeight
    {
        get => PlatformWindowHeight;
        set => SetProperty(ref PlatformWindowHeight, value);
    }
}
