/*
 * Declares a string key-value store for saving and loading variant values.
 */
namespace Toggling.Experiments
{
    public interface IVariantStorage
    {
        void Save(string key, string value);
        string Load(string key);
        bool ValueExists(string key);
    }
}
