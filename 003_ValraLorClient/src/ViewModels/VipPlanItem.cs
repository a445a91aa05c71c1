/*
 * Represents one purchasable plan for binding. The plan data is set once in the constructor, and
 * IsSelected is the only mutable value that raises change notices. Display strings are recomputed
 * on each read from Price, DurationDays, TrialOnlyOnce and CanSelect, so they need no notices of
 * their own, because those inputs never change after construction.
 */
using Prism.Mvvm;
using ValraLor.Client.Models;

namespace ValraLor.Client.ViewModels;

internal sealed class VipPlanItem : BindableBase
{
    private bool isSelected;

    public VipPlanItem(
        int storePlanId,
        string planKey,
        UserGroup group,
        string title,
        decimal price,
        int durationDays,
        bool trialOnlyOnce,
        bool canSelect = true)
    {
        StorePlanId = storePlanId;
        PlanKey = planKey;
        Group = group;
        Title = title;
        Price = price;
        DurationDays = durationDays;
        TrialOnlyOnce = trialOnlyOnce;
        CanSelect = canSelect;
    }

    public int StorePlanId { get; }

    public UserGroup Group { get; }

    public string PlanKey { get; }

    public string Title { get; }

    public decimal Price { get; }

    /// <summary>
    /// Shows up to two decimals with trailing zeros dropped: 30.00 shows as "30", 9.90 as "9.9",
    /// and 9.999 rounds to "10".
    /// </summary>
    public string PriceText => $"{Price:0.##}";

    public bool CanSelect { get; }

    public string BadgeText
    {
        get
        {
            // Badge and description are empty for repeatable plans and switch on CanSelect for
            // one-time plans. So HasBadge and HasDescription are true only when TrialOnlyOnce is
            // set.
            if (!TrialOnlyOnce)
            {
                return string.Empty;
            }

            if (!CanSelect)
            {
                return "已体验";
            }

            return "体验";
        }
    }

    public bool HasBadge => !string.IsNullOrWhiteSpace(BadgeText);

    public int DurationDays { get; }

    public bool TrialOnlyOnce { get; }

    public string PeriodText
    {
        get
        {
            // A zero or negative duration means permanent. For example, 0 gives "开通永久" while 30
            // gives "开通30天". ValidityText follows the same rule.
            if (DurationDays <= 0)
            {
                return "开通永久";
            }

            return $"开通{DurationDays}天";
        }
    }

    public string ValidityText
    {
        get
        {
            if (DurationDays <= 0)
            {
                return "永久有效";
            }

            return $"{DurationDays}天有效";
        }
    }

    public string DescriptionText
    {
        get
        {
            if (!TrialOnlyOnce)
            {
                return string.Empty;
            }

            if (!CanSelect)
            {
                return "已体验，每个账号限一次";
            }

            return "每个账号只允许买一次";
        }
    }

    public bool HasDescription => !string.IsNullOrWhiteSpace(DescriptionText);

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
