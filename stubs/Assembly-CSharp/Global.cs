// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using UnityEngine;

public static partial class MMMaths
{
    public static readonly System.Random random = new System.Random();

    // True with the given chance out of 100.
    public static bool PercentChance(int percent)
    {
        return random.Next(100) < percent;
    }

    // True with the given chance out of 1.
    public static bool Chance(double chance)
    {
        return random.NextDouble() < chance;
    }
}

// A pooled prefab; Spawn puts a copy of it in the scene.
public partial class PoolObject : MonoBehaviour
{
    public PoolObject Spawn(bool active)
    {
        PoolObject spawned = Instantiate(this);
        spawned.gameObject.SetActive(active);
        return spawned;
    }

    // Puts a copy of this pooled prefab in the scene at the position.
    public PoolObject Spawn(Vector3 position, bool active)
    {
        PoolObject spawned = Instantiate(this, position, transform.rotation);
        spawned.gameObject.SetActive(active);
        return spawned;
    }
}

// Values kept by key; AddOrUpdate replaces the value of a key.
public partial class Sum<T>
{
    private readonly Dictionary<object, T> _values = new Dictionary<object, T>();

    // The sum of the values (T is a number: float, double).
    public double total
    {
        get
        {
            double sum = 0;
            foreach (T value in _values.Values) sum += Convert.ToDouble(value);
            return sum;
        }
    }

    public void AddOrUpdate(object key, T value)
    {
        _values[key] = value;
    }

    public bool Remove(object key)
    {
        return _values.Remove(key);
    }
}

[Serializable]
public partial class CustomFloat
{
    [SerializeField] private float _value;

    [SerializeField] private float _maxValue;

    public CustomFloat()
    {
    }

    public CustomFloat(float value)
    {
        _value = value;
        _maxValue = value;
    }

    public float value => _value;

    public void Set(float value)
    {
        _value = value;
    }
}

public enum Rarity { Common, Rare, Legendary, Unique }

public static partial class Layers
{
    public static LayerMask groundMask;
}

// Weighted draw of a rarity: _weights[i] is the weight of (Rarity)i.
public partial class RarityPossibilities
{
    private int[] _weights = new int[0];

    public Rarity Evaluate(System.Random random)
    {
        int sum = 0;
        for (int i = 0; i < _weights.Length; i++) sum += _weights[i];
        if (sum <= 0) return Rarity.Common;
        int roll = random.Next(sum);
        for (int i = 0; i < _weights.Length; i++)
        {
            roll -= _weights[i];
            if (roll < 0) return (Rarity)i;
        }
        return Rarity.Common;
    }
}

// A set of keys: attached while any key holds it (Character.invulnerable, Movement.blocked).
public partial class AttachList
{
    private readonly HashSet<object> _keys = new HashSet<object>();

    // True while any key is attached.
    public bool value => _keys.Count > 0;

    public void Attach(object key)
    {
        _keys.Add(key);
    }

    public void Detach(object key)
    {
        _keys.Remove(key);
    }
}
