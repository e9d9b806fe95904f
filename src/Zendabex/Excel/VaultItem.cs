/*
 * Holds a key and a label, each reachable through a property or a method. ToString returns the
 * label, so any text formatting of the item shows it.
 */
namespace ZendaBex.Excel
{
    internal sealed class VaultItem
    {
        private string _key;
        private string _label;
        public string Key   { get => _key;   set => _key   = value; }
        public string Label { get => _label; set => _label = value; }
        public string GetKey() => Key;
        public void SetKey(string value) => Key = value;
        public void SetLabel(string value) => Label = value;
        public override string ToString() => Label;
    }
}
