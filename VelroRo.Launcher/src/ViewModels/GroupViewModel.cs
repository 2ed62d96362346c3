// A selectable group of applications with its filter and item count.
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelroRo.Launcher.ViewModels;

public sealed partial class GroupViewModel : ObservableObject
{
    /// <summary>
    /// Filter decides which apps belong to the group; StartsSection defaults to false.
    /// </summary>
    public GroupViewModel(string key, string label, string icon, Func<AppItemViewModel, bool> filter,
        bool startsSection = false)
    {
        Key = key; Label = label; Icon = icon; Filter = filter; StartsSection = startsSection;
    }

    public string Key { get; }
    public string Label { get; }
    public string Icon { get; }
    public Func<AppItemViewModel, bool> Filter { get; }
    public bool StartsSection { get; }

    /// <summary>
    /// Count is observable so bound views refresh; this class never sets it itself, so it is
    /// assigned from outside.
    /// </summary>
    [ObservableProperty] private int _count;
}
