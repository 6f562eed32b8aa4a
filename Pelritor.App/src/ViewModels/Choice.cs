namespace Pelritor.App.ViewModels;

/// <summary>A named picker value, so a dropdown reads as labels while the ViewModel keeps its enum. Shared by every page that pickers an option.</summary>
public sealed record Choice<T>(T Value, string Label, string? Detail = null) : IChoice
{
    public override string ToString() => Label;
}

/// <summary>What a picker's row shows of any choice: its label and the detail beside it.</summary>
public interface IChoice
{
    string Label { get; }
    string? Detail { get; }
}
