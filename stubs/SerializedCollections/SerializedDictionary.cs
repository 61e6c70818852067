// Stand-in for AYellowpaper.SerializedCollections.SerializedDictionary<TKey,TValue> (Serialized Dictionary asset): a Dictionary that Unity can serialize.
using System;
using System.Collections.Generic;

namespace AYellowpaper.SerializedCollections
{
    [Serializable]
    public class SerializedDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
