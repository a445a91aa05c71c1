/*
 * Holds one comparison row for binding: a title plus one text value per user group, and which
 * group's column is highlighted. The constructor reads each of the five groups from the supplied
 * dictionary once, so later changes to that dictionary never reach the row. Setting HighlightGroup
 * raises change notices for all five Is...Highlighted flags, since each flag is computed from it.
 */
using System.Collections.Generic;
using Prism.Mvvm;
using ValraLor.Client.Models;

namespace ValraLor.Client.ViewModels;

internal sealed class VipBenefitRowItem : BindableBase
{
    private UserGroup highlightGroup;

    public VipBenefitRowItem(string title, IReadOnlyDictionary<UserGroup, string> values)
    {
        Title = title;
        FreeUserValue = GetValue(values, UserGroup.普通);
        Vip1Value = GetValue(values, UserGroup.vip1);
        Vip2Value = GetValue(values, UserGroup.vip2);
        Vip3Value = GetValue(values, UserGroup.vip3);
        MzValue = GetValue(values, UserGroup.mz);
    }

    public string Title { get; }

    public string FreeUserValue { get; }

    public string Vip1Value { get; }

    public string Vip2Value { get; }

    public string Vip3Value { get; }

    public string MzValue { get; }

    public UserGroup HighlightGroup
    {
        get => highlightGroup;
        set
        {
            // SetProperty returns false when the value is unchanged, so the five flag notices fire
            // only on a real change. Without them, bound views would keep stale highlights,
            // because the flags have no backing fields of their own.
            if (SetProperty(ref highlightGroup, value))
            {
                RaisePropertyChanged(nameof(IsFreeUserHighlighted));
                RaisePropertyChanged(nameof(IsVip1Highlighted));
                RaisePropertyChanged(nameof(IsVip2Highlighted));
                RaisePropertyChanged(nameof(IsVip3Highlighted));
                RaisePropertyChanged(nameof(IsMzHighlighted));
            }
        }
    }

    public bool IsFreeUserHighlighted => HighlightGroup == UserGroup.普通;

    public bool IsVip1Highlighted => HighlightGroup == UserGroup.vip1;

    public bool IsVip2Highlighted => HighlightGroup == UserGroup.vip2;

    public bool IsVip3Highlighted => HighlightGroup == UserGroup.vip3;

    public bool IsMzHighlighted => HighlightGroup == UserGroup.mz;

    private static string GetValue(IReadOnlyDictionary<UserGroup, string> values, UserGroup group)
    {
        // A group missing from the dictionary shows as "X". For example, values without a vip3
        // entry give Vip3Value "X".
        return values.TryGetValue(group, out var value) ? value : "X";
    }
}
