// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using UnityEngine;

namespace Characters.Movements
{
    public partial class Movement : MonoBehaviour
    {
        public Config baseConfig = new Config();

        private bool _isGrounded;

        public AttachList blocked = new AttachList();

        public event Action onGrounded;

        // Landing (false to true) raises onGrounded.
        public bool isGrounded
        {
            get { return _isGrounded; }
            set
            {
                bool landed = value && !_isGrounded;
                _isGrounded = value;
                if (landed) onGrounded?.Invoke();
            }
        }

        [Serializable]
        public partial class Config
        {
            public enum Type
            {
                Wall = 2,
                Flying = 3,
            }

            public Type type;

            public bool ignorePush;
        }
    }
}
