namespace FenleRo.Tray;

/// <summary>
/// A combo box entry: the value sent to the server and the text the combo shows.
/// </summary>
internal sealed record SelectOption(string Value, string Text)
{
    public override string ToString() => Text;
}
