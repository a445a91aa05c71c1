using System;
using System.Globalization;
using System.Windows.Data;
using ValraLor.Client.Models;

namespace ValraLor.Client.Views;

/// <summary>
/// Builds the (action, friend) pair that MainWindowViewModel.UserCommand takes from an action text
/// and a ClientUser.
/// </summary>
public sealed class UserCommandParameter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        return Tuple.Create(values[0] as string ?? string.Empty, (values[1] as ClientUser)!);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
