// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using UnityEngine;

namespace Plugins.Common
{
    // One T per member of TEnum, indexed by the member's value.
    [Serializable]
    public partial class EnumArray<TEnum, T> where TEnum : struct, Enum
    {
        [SerializeField] private T[] _array = new T[Enum.GetValues(typeof(TEnum)).Length];

        public T this[TEnum key]
        {
            get { return _array[Convert.ToInt32(key)]; }
            set { _array[Convert.ToInt32(key)] = value; }
        }
    }
}
