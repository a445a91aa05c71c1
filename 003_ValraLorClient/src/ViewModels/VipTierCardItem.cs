/*
 * Represents one membership tier card for binding. The account, balance, current membership and
 * validity texts are fixed at construction. The progress texts, ProgressValue and IsSelected are
 * settable and raise change notices, so a card can be updated in place without being rebuilt.
 * IsCurrent is fixed when the card is created.
 */
using Prism.Mvvm;
using ValraLor.Client.Models;

namespace ValraLor.Client.ViewModels;

internal sealed class VipTierCardItem : BindableBase
{
    private double progressValue;
    private bool isSelected;
    /// <summary>
    /// The constructor passes all three progress texts through their setters and overwrites these
    /// initial values. The initial values only serve as the starting point that SetProperty
    /// compares against.
    /// </summary>
    private string progressHintText = string.Empty;
    private string progressCurrentAmountText = "0";
    private string progressRequiredAmountText = "0";

    public VipTierCardItem(
        UserGroup group,
        string title,
        string accountText,
        string balanceText,
        string currentVipName,
        string validityText,
        string currentVipSource,
        string progressHintText,
        string progressCurrentAmountText,
        string progressRequiredAmountText,
        bool isCurrent)
    {
        Group = group;
        Title = title;
        AccountText = accountText;
        BalanceText = balanceText;
        CurrentVipName = currentVipName;
        ValidityText = validityText;
        CurrentVipSource = currentVipSource;
        ProgressHintText = progressHintText;
        ProgressCurrentAmountText = progressCurrentAmountText;
        ProgressRequiredAmountText = progressRequiredAmountText;
        IsCurrent = isCurrent;
    }

    public UserGroup Group { get; }

    /// <summary>
    /// Built from the enum member's name, so Group vip2 gives "tier:vip2". Renaming an enum member
    /// therefore changes this string.
    /// </summary>
    public string CommandParameter => $"tier:{Group}";

    public string Title { get; }

    public string AccountText { get; }

    public string BalanceText { get; }

    public string CurrentVipName { get; }

    public string ValidityText { get; }

    public string CurrentVipSource { get; }

    public string ProgressHintText
    {
        get => progressHintText;
        set => SetProperty(ref progressHintText, value);
    }

    public string ProgressCurrentAmountText
    {
        get => progressCurrentAmountText;
        set => SetProperty(ref progressCurrentAmountText, value);
    }

    public string ProgressRequiredAmountText
    {
        get => progressRequiredAmountText;
        set => SetProperty(ref progressRequiredAmountText, value);
    }

    /// <summary>
    /// The constructor never sets this, so it starts at 0. No range is enforced, and the value is
    /// stored as given rather than derived from the amount texts.
    /// </summary>
    public double ProgressValue
    {
        get => progressValue;
        set => SetProperty(ref progressValue, value);
    }

    public bool IsCurrent { get; }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
