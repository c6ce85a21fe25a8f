// Stand-in for the game (not the real game), written from the plug-in's callers.
using Characters.Gear.Weapons;

namespace Characters.Abilities.Weapons.GrimReaper
{
    // Counts the souls taken; the skill sets are the weapon's skills at each level.
    public partial class GrimReaperPassive
    {
        private SkillInfo[] _skills;

        private SkillInfo[] _enhancedSkills;

        private SkillInfo[] _enhanced2Skills;

        public int stack { get; private set; }

        public void AddStack()
        {
            stack++;
        }
    }
}
