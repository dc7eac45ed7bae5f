// Stand-in for the game's Skills: a level (0..100) per skill type, set by the host; the factor is level / 100.
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Jump, Sneak, Run, Swim }

    private readonly Dictionary<SkillType, float> m_levels = new();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);
    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = Mathf.Clamp(level, 0f, 100f);
}
