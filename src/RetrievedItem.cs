/*
 * Holds one multi-get hit: the key, its deserialized value and the cas token, which is 0 when the
 * plain get command was used.
 */
namespace Netcached
{
    public class RetrievedItem
    {
        public string Key { get; set; }

        public object Item { get; set; }

        public ulong CasUnique { get; set; }

        public RetrievedItem() { }

        public RetrievedItem(string key, object item, ulong casUnique) 
        {
            this.Key = key;
            this.Item = item;
            this.CasUnique = casUnique;
        }
    }
}
