namespace VelneTia.ViewModels;

/// <summary>One choice offered in a launcher dropdown.</summary>
public sealed record ChoiceItem<T>(string Label, T Value)
{
    public override string ToString() => Label;
}
