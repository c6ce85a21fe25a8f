// Stand-in for the game (not the real game), written from the plug-in's callers.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Characters.Operations.Summon
{
    // Takes the owner's living minions of one kind off the field.
    public partial class DespawnMinions : CharacterOperation
    {
        private Minion _minion;

        public override void Run(Character owner)
        {
            foreach (Minion m in FindObjectsOfType<Minion>())
            {
                if (_minion == null || m.name.StartsWith(_minion.name, StringComparison.Ordinal))
                    Destroy(m.gameObject);
            }
        }
    }

    // Puts a minion of the owner on the field.
    public partial class SummonMinion : CharacterOperation
    {
        private GameObject _minion;

        private Transform[] _spawnPositions;

        // Spawns one minion at each spawn position (at the owner when there is none).
        public override void Run(Character owner)
        {
            if (_minion == null) return;
            if (_spawnPositions == null || _spawnPositions.Length == 0)
            {
                Object.Instantiate(_minion, owner.transform.position, Quaternion.identity);
                return;
            }
            foreach (Transform position in _spawnPositions)
                if (position != null) Object.Instantiate(_minion, position.position, Quaternion.identity);
        }
    }

    // Spawns a copy of its runner at the owner, scaled by _scale, and runs the runner's operations.
    public partial class SummonOperationRunner : CharacterOperation
    {
        [SerializeField] private OperationRunner _operationRunner;

        [SerializeField] private CustomFloat _scale = new CustomFloat(1f);

        public override void Run(Character owner)
        {
            if (_operationRunner == null || owner == null) return;
            OperationRunner runner = _operationRunner.Spawn();
            runner.transform.position = owner.transform.position;
            runner.transform.localScale = Vector3.one * _scale.value;
            if (runner.operationInfos != null) runner.operationInfos.Run(owner);
        }
    }
}
