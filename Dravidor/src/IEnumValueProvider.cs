/// <summary>
/// Token color provider that can also resolve a brush provider for any enum type.
/// </summary>
public interface IEnumValueProvider : ITokenColorProvider
{
	IBrushProvider<T> ResolveEnumValues<T> () where T : System.Enum;
}
