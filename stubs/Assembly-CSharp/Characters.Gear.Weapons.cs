// Stand-in for the game (not the real game), written from the plug-in's callers.
using System.Collections.Generic;
using System;
using Characters.Abilities;
using Characters.Actions;
using Characters.Cooldowns;
using Characters.Gear.Weapons.Gauges;
using GameResources;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Characters.Gear.Weapons
{
    public partial class Weapon : Characters.Gear.Gear
    {
        private const int SkillSlots = 2;

        private AbilityAttacher.Subcomponents _abilityAttacher;

        private AbilityAttacher.Subcomponents _passiveAbilityAttacher;

        public override Type type => Type.Weapon;

        public Sprite mainIcon { get; set; }

        public Characters.Gear.Weapons.Gauges.Gauge gauge { get; set; }

        public SkillInfo[] skills { get; private set; } = new SkillInfo[0];

        public List<SkillInfo> currentSkills { get; set; } = new List<SkillInfo>();

        // Fills the skill slots: skills marked always take one, the rest are drawn by weight.
        public void InitializeSkills()
        {
            skills = GetComponentsInChildren<SkillInfo>(true);
            currentSkills.Clear();
            var pool = new List<SkillInfo>();
            foreach (SkillInfo s in skills)
            {
                if (s.hasAlways) currentSkills.Add(s);
                else if (s.weight > 0) pool.Add(s);
            }
            while (currentSkills.Count < SkillSlots && pool.Count > 0)
            {
                SkillInfo pick = PickByWeight(pool);
                pool.Remove(pick);
                currentSkills.Add(pick);
            }
        }

        private static SkillInfo PickByWeight(List<SkillInfo> pool)
        {
            int total = 0;
            foreach (SkillInfo s in pool) total += s.weight;
            int roll = Random.Range(0, total);
            foreach (SkillInfo s in pool)
            {
                roll -= s.weight;
                if (roll < 0) return s;
            }
            return pool[pool.Count - 1];
        }
    }

    // A skill of a weapon; it sits with its Action on the skill's object.
    public partial class SkillInfo : MonoBehaviour
    {
        private bool _hasAlways;

        private int _weight = 1;

        private Characters.Actions.Action _action;

        public string key { get; set; }

        public bool hasAlways => _hasAlways;

        public int weight => _weight;

        public Characters.Actions.Action action => _action != null ? _action : (_action = GetComponent<Characters.Actions.Action>());

        public Sprite cachedIcon { get; private set; }

        public Sprite GetIcon()
        {
            if (cachedIcon == null && GameResources.GearResource.instance != null)
                cachedIcon = GameResources.GearResource.instance.GetSkillIcon(key);
            return cachedIcon;
        }
    }

    // One prisoner skill series (key), its SkillInfo for each grade.
    public partial class PrisonerSkillInfosByGrade : ScriptableObject
    {
        public string key;

        public List<SkillInfo> skillInfos = new List<SkillInfo>();
    }

    // Marks a skill as the prisoner skill of series parent at grade level.
    public partial class PrisonerSkill : MonoBehaviour
    {
        public PrisonerSkillInfosByGrade parent;

        public int level;
    }
}
