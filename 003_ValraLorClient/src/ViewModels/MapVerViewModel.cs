/*
 * Shows a map's version history in a dialog. OnDialogOpened reads the map id, name and current
 * version from the parameters, fetches the versions through MySignalr.Invoke on DataManage.Hub,
 * converts each DTO to a MapVer and sorts the list newest first. It then preselects the entry that
 * matches the current version, or the newest entry when none matches. The main window's
 * DialogMaskLayer is shown on open and hidden on close, and Close ends the dialog with
 * ButtonResult.OK.
 */
using ValraLor.Client.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ValraLor.Client.ViewModels;

internal class MapVerViewModel : BindableBase, IDialogAware
{
    private IEnumerable<MapVer> mapVers = Array.Empty<MapVer>();
    private MapVer selectedMapVer;
    private string name = string.Empty;

    public DelegateCommand Close => new(() =>
    {
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
    });

    public IEnumerable<MapVer> MapVers
    {
        get { return mapVers; }
        set { SetProperty(ref mapVers, value); }
    }

    public MapVer SelectedMapVer
    {
        get { return selectedMapVer; }
        set { SetProperty(ref selectedMapVer, value); }
    }

    public string Name
    {
        get { return name; }
        set { SetProperty(ref name, value); }
    }

    public string Title => "mapver";

    public event Action<IDialogResult>? RequestClose;

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
        SetDialogMaskVisibility(Visibility.Collapsed);
    }

    /// <summary>
    /// The mask and Name are set before the await, so the dialog shows the name while MapVers still
    /// holds its previous value, which is empty on a new instance.
    /// </summary>
    public async void OnDialogOpened(IDialogParameters parameters)
    {
        SetDialogMaskVisibility(Visibility.Visible);
        int id = parameters.GetValue<int>("data");
        Name = parameters.GetValue<string>("name") ?? string.Empty;
        var currentVersion = parameters.TryGetValue("version", out string? version) ? version : string.Empty;
        var mapVersResult = await Utils.MySignalr.Invoke<IEnumerable<MapVerDto>>(Utils.DataManage.Hub, "MapVer", id);
        // A null result is treated as an empty list, which leaves SelectedMapVer null.
        var mapVersList = (mapVersResult ?? Array.Empty<MapVerDto>())
            .Select(ToClientMapVer)
            .OrderByDescending(x => x.updateTime)
            .ToList();
        MapVers = mapVersList;
        // For example, with versions "1.3" and "1.2" and a current version of "v1.2", "1.2" is
        // selected; with no current version, "1.3" is selected.
        SelectedMapVer = FindVersion(mapVersList, currentVersion) ?? mapVersList.FirstOrDefault();
    }

    private static void SetDialogMaskVisibility(Visibility visibility)
    {
        if (Application.Current.MainWindow is Views.MainWindow mainWindow &&
            mainWindow.FindName("DialogMaskLayer") is Grid maskLayer)
        {
            maskLayer.Visibility = visibility;
        }
    }

    private static MapVer ToClientMapVer(MapVerDto? mapVer)
    {
        // A null element in the hub result throws here and stops the load before MapVers is set.
        ArgumentNullException.ThrowIfNull(mapVer);

        return new MapVer
        {
            ver = mapVer.ver,
            description = mapVer.description,
            updateTime = mapVer.updateTime
        };
    }

    private static MapVer? FindVersion(IEnumerable<MapVer> mapVers, string? version)
    {
        var target = NormalizeVersion(version);
        // A blank current version never matches, so the caller falls back to the newest entry.
        if (string.IsNullOrWhiteSpace(target))
        {
            return null;
        }

        return mapVers.FirstOrDefault(x => NormalizeVersion(x.ver) == target);
    }

    /// <summary>
    /// Matching ignores surrounding whitespace and one leading "v" or "V"; for example, " V1.2 "
    /// and "1.2" both normalize to "1.2".
    /// </summary>
    private static string NormalizeVersion(string? version)
    {
        var value = version?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? value[1..].Trim()
            : value;
    }
}
