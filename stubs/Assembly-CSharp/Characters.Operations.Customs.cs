// Stand-in for the game (not the real game), written from the plug-in's callers.
using Data;
using Level;
using UnityEngine;

namespace Characters.Operations.Customs
{
    // Drops a manatech part where the operation stands.
    public partial class DropManatechPart : CharacterOperation
    {
        [SerializeField] private DroppedManatechPart _manatechPart;

        public override void Run(Character owner)
        {
            if (_manatechPart == null || _manatechPart.poolObject == null) return;
            _manatechPart.poolObject.Spawn(transform.position, true);
        }
    }

    // With a chance of _possibility out of 100, the target's _count piles of _amount gold go
    // straight to the gold balance (the drop and pick-up are not simulated).
    public partial class SpawnThiefGoldAtTarget : TargetedCharacterOperation
    {
        [SerializeField] private int _amount;

        [SerializeField] private int _count;

        [SerializeField] private int _possibility;

        // Needs a target.
        public override void Run(Character owner)
        {
        }

        public override void Run(Character owner, Character target)
        {
            if (target == null || Random.Range(0, 100) >= _possibility) return;
            GameData.Currency.gold.balance += _amount * _count;
        }
    }

    // The golden mane rapier's golden slash: hits the target once for _damage times the hit's multiplier.
    public partial class GoldenManeSlash : TargetedCharacterOperation
    {
        [SerializeField] private float _damage = 10f;

        [SerializeField] private HitInfo _hitInfo = new HitInfo();

        public HitInfo hitInfo => _hitInfo;

        // Needs a target.
        public override void Run(Character owner)
        {
        }

        public override void Run(Character owner, Character target)
        {
            if (owner == null || target == null) return;
            Damage damage = new Damage(owner, _damage * _hitInfo.damageMultiplier, _hitInfo.attribute, _hitInfo.attackType, _hitInfo.motionType, name);
            owner.Attack(target, ref damage);
        }
    }
}
