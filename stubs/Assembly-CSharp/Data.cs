// Stand-in for the game (not the real game), written from the plug-in's callers.
using Plugins.Common;

namespace Data
{
    // GameData is a class (callers write GameData.Save / GameData.Currency after "using Data;").
    public partial class GameData
    {
        public partial class Currency
        {
            public enum Type { Gold }

            public static readonly EnumArray<Type, Currency> currencies = new EnumArray<Type, Currency>();

            public static readonly Currency gold = currencies[Type.Gold] = new Currency();

            public readonly Sum<double> multiplier = new Sum<double>();

            public int balance;

            // The total spent in this save.
            public int outcome;

            public bool Has(int amount)
            {
                return balance >= amount;
            }
        }

        public partial class Save
        {
            // The item slots of a run.
            private const int ItemSlots = 9;

            public static Save instance { get; } = new Save();

            public int randomSeed { get; set; }

            public StringDataArray items { get; private set; }

            public FloatDataArray itemStacks { get; private set; }

            public IntDataArray itemKeywords1 { get; private set; }

            public IntDataArray itemKeywords2 { get; private set; }

            public void Initialize()
            {
                items = new StringDataArray("Save/items", ItemSlots);
                itemStacks = new FloatDataArray("Save/itemStacks", ItemSlots);
                itemKeywords1 = new IntDataArray("Save/itemKeywords1", ItemSlots);
                itemKeywords2 = new IntDataArray("Save/itemKeywords2", ItemSlots);
            }

            // Starts a new run: a new seed and empty item arrays.
            public void ResetAll()
            {
                randomSeed = new System.Random().Next();
                Initialize();
            }
        }
    }

    public partial class StringDataArray
    {
        private readonly string _key;

        private readonly string[] _values;

        public StringDataArray(string key, int length)
        {
            _key = key;
            _values = new string[length];
        }

        public int length => _values.Length;

        public string this[int index]
        {
            get { return _values[index]; }
            set { _values[index] = value; }
        }
    }

    public partial class FloatDataArray
    {
        private readonly string _key;

        private readonly float[] _values;

        public FloatDataArray(string key, int length)
        {
            _key = key;
            _values = new float[length];
        }

        public int length => _values.Length;

        public float this[int index]
        {
            get { return _values[index]; }
            set { _values[index] = value; }
        }
    }

    public partial class IntDataArray
    {
        private readonly string _key;

        private readonly int[] _values;

        public IntDataArray(string key, int length)
        {
            _key = key;
            _values = new int[length];
        }

        public int length => _values.Length;

        public int this[int index]
        {
            get { return _values[index]; }
            set { _values[index] = value; }
        }
    }
}
