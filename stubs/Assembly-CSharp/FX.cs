// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using UnityEngine;

namespace FX
{
    [Serializable]
    public partial class EffectInfo
    {
        public enum Blend
        {
            Normal = 0,
            Darken = 1,
            Lighten = 2,
            LinearBurn = 3,
            LinearDodge = 4,
        }

        public float scale = 1f;

        public int hue;

        public Color color = Color.white;

        public Blend blend;

        // Spawns the effect at the position; returns the effect object.
        public GameObject Spawn(Vector3 position, Characters.Character target, float extraAngle, float extraScale)
        {
            var go = new GameObject("Effect");
            go.transform.position = position;
            go.transform.localScale = Vector3.one * scale * extraScale;
            return go;
        }
    }

    public partial class SoundInfo
    {
    }

    public partial class BossRewardEffect : MonoBehaviour
    {
    }

    // A running effect taken from the pool.
    public partial class EffectPoolInstance : MonoBehaviour
    {
        public void Stop()
        {
            gameObject.SetActive(false);
        }
    }

    public partial class FloatingTextSpawner : MonoBehaviour
    {
        // Showing the number is the engine's drawing; the stand-in shows nothing.
        public void SpawnPlayerTakingDamage(double amount, Vector2 position)
        {
        }
    }
}
