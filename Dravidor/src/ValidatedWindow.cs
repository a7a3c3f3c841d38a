using Avalonia.Controls;

public class ValidatedWindow : Window
{
    /// <summary>
    /// Validate runs before the base Window constructor, and its result is ignored.
    /// </summary>
    public ValidatedWindow() : this(Validate())
    {
    }
    private static bool Validate()
    {
        return true;
    }
    private ValidatedWindow(bool _) 
    {
    }
}
