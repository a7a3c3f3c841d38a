/// <summary>
/// Exposes a suggestion context's description, location hint and label for binding, and forwards
/// Navigate to it.
/// </summary>
public class LocationItemViewModel
{
    private readonly SuggestionContext _cur;
    public LocationItemViewModel(SuggestionContext cur) { _cur = cur; }

    public string Description => _cur.GetDescription();
    public string LocationHint => _cur.GetLocationHint();
    public string LocationLabel => _cur.GetLocationLabel();

    public void Navigate()
    {
        _cur.Navigate();
    }
}
