// Stand-in for the game (not the real game), written from the plug-in's callers.
using Level;
using UnityEngine;

namespace CutScenes.Shots.Events.Customs
{
    // Drops the skill scroll of the opened prisoner chest above this object, in the map.
    public partial class DropScrollAndCells : MonoBehaviour
    {
        [SerializeField] private PrisonerChest _chest;

        [SerializeField] private PrisonerSkillScroll _skillScroll;

        public void Run()
        {
            if (_chest == null || _skillScroll == null) return;
            Vector3 position = transform.position;
            position.y += 0.2f;
            Transform parent = Map.Instance != null ? Map.Instance.transform : null;
            PrisonerSkillScroll scroll = Object.Instantiate(_skillScroll, position, Quaternion.identity, parent);
            scroll.SetSkillInfo(_chest.weapon, _chest.skills, _chest.skillInfo);
        }
    }
}
