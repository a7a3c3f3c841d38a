/// <summary>
/// A SymbolProviderBase subclass that adds one constant naming a global symbol tree feature.
/// </summary>
public class SymbolTreeProvider : SymbolProviderBase
{
    public const string GlobalSymbolTreeFeature = "ProvidesGlobalSymbolTree";
}
