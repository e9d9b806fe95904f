/*
 * Declares a contract for a single text value that can be read, overwritten or reset.
 */
namespace Licensing
{
    public interface IPendingValue
    {
        string ReadText();
        void WriteText(string text);
        void Reset();
    }
}
