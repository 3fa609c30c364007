using CommunityToolkit.Mvvm.ComponentModel;

namespace VelneTia.ViewModels;

/// <summary>One entry of the Update channel radio list: a release line and what the account gets from it.</summary>
public sealed class ChannelOption : ObservableObject
{
    private readonly SettingsViewModel _owner;

    public ChannelOption(SettingsViewModel owner, string label, string value, string hint)
    {
        _owner = owner;
        Label = label;
        Value = value;
        Hint = hint;
    }

    public string Label { get; }

    /// <summary>The channel's id.</summary>
    public string Value { get; }

    public string Hint { get; }

    /// <summary>
    /// Two-way so the RadioButton group picks it up natively; the setter is the selection.
    /// </summary>
    public bool IsSelected
    {
        // No backing field: the owner holds the selected channel, so the dot changes on screen
        // only when NotifySelected is called.
        get => _owner.IsChannelSelected(Value);
        // Unchecking passes false here too, so the owner receives both checks and unchecks.
        set => _owner.SetChannelSelected(Value, value);
    }

    /// <summary>Redraws the dot after the selection moves to another option.</summary>
    internal void NotifySelected() => OnPropertyChanged(nameof(IsSelected));
}
