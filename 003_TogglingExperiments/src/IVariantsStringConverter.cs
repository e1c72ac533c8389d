/*
 * Converts variants to strings and back, reporting parse success as a bool.
 */
namespace Toggling.Experiments
{
    public interface IVariantsStringConverter<TVariant>
    {
        string ToString(TVariant value);
        bool TryParseString(string value, out TVariant result);
    }
}
