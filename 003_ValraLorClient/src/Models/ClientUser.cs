/*
 * Holds the signed-in user's state as a bindable Prism model, so UI bound to it refreshes when a
 * value changes. Every property setter goes through SetProperty, which stores the value and raises
 * PropertyChanged only when the new value differs from the old one. The one path that notifies
 * without that equality check is the balance snapshot method.
 */
using Prism.Mvvm;
using ValraLor.Shared;

namespace ValraLor.Client.Models;

public sealed class ClientUser : BindableBase
{
    private int _uid;
    private string _nickName = string.Empty;
    private ClientUserStatus _status;
    /// <summary>
    /// Starts as an empty string, not null, even though the property type lets null be assigned
    /// later.
    /// </summary>
    private string? _jwt = string.Empty;
    private UserGroup _group;
    private DateTime? _groupExpired;
    private int _ubMoney;
    private int _cjqMoney;
    private string _avatarMd5 = string.Empty;
    private PlatformAvatarDto? _platformAvatar;
    private bool _allowMaintenanceLogin;
    /// <summary>
    /// Created up front, so vipOverview is non-null from construction until something assigns it.
    /// </summary>
    private VipOverviewDto _vipOverview = new();
    private int _unreadCount;

    public int uid
    {
        get => _uid;
        set => SetProperty(ref _uid, value);
    }

    public ClientUserStatus status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string? nickName
    {
        get => _nickName;
        set => SetProperty(ref _nickName, value);
    }

    public string? jwt
    {
        get => _jwt;
        set => SetProperty(ref _jwt, value);
    }

    public UserGroup group
    {
        get => _group;
        set => SetProperty(ref _group, value);
    }

    public DateTime? groupExpired
    {
        get => _groupExpired;
        set => SetProperty(ref _groupExpired, value);
    }

    public int ubMoney
    {
        get => _ubMoney;
        set => SetProperty(ref _ubMoney, value);
    }

    // 仅供可信 /BAL 余额刷新响应使用；其它路径必须继续经过服务器侧闸门。
    public void ApplyUbMoneySnapshot(int value)
    {
        // Writes the field directly and raises ubMoney every time, so listeners refresh even when
        // the snapshot equals the current balance, unlike the setter's equality check.
        _ubMoney = value;
        RaisePropertyChanged(nameof(ubMoney));
    }

    public int cjqMoney
    {
        get => _cjqMoney;
        set => SetProperty(ref _cjqMoney, value);
    }

    public string? avatarMd5
    {
        get => _avatarMd5;
        set => SetProperty(ref _avatarMd5, value);
    }

    public PlatformAvatarDto? platformAvatar
    {
        get => _platformAvatar;
        set => SetProperty(ref _platformAvatar, value);
    }

    public bool allowMaintenanceLogin
    {
        get => _allowMaintenanceLogin;
        set => SetProperty(ref _allowMaintenanceLogin, value);
    }

    public VipOverviewDto vipOverview
    {
        get => _vipOverview;
        set => SetProperty(ref _vipOverview, value);
    }

    public int UnreadCount
    {
        get => _unreadCount;
        set => SetProperty(ref _unreadCount, value);
    }
}
