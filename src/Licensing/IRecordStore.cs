/*
 * Declares a text-keyed store that searches by query, looks up a value by key, formats text and
 * saves a value.
 */
using System.Collections.Generic;

namespace Licensing
{
    public interface IRecordStore
    {
        IEnumerable<string> Search(string query);
        string GetValue(string key);
        string Format(string text);
        void Save(string value);
    }
}
