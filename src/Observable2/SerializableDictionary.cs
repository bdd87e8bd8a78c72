using System.Collections.Generic;

namespace SMLoggerFree.Observable2
{
    /// <summary>
    /// Dictionary of the open connections, keyed by port or address.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
