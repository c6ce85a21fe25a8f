// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using UnityEngine;

namespace UI.Pause
{
    // A settings row that picks one of its texts; choosing a value raises onValueChanged.
    public partial class Selection : MonoBehaviour
    {
        private readonly List<string> _texts = new List<string>();

        private int _value;

        public event Action<int> onValueChanged;

        public int value
        {
            get { return _value; }
            set
            {
                SetValueWithoutNotify(value);
                onValueChanged?.Invoke(_value);
            }
        }

        public void SetTexts(List<string> texts)
        {
            _texts.Clear();
            _texts.AddRange(texts);
        }

        public void SetValueWithoutNotify(int value)
        {
            _value = value;
        }
    }

    // The settings panel of the pause menu.
    public partial class Settings : MonoBehaviour
    {
        private Selection _showTimer;

        private Button _resetData;

        private Button _resetCutsceneData;

        private void Awake()
        {
        }
    }
}
