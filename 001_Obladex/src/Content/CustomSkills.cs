/*
 * Custom skills: Add turns a SkillDefinition into a skill id above the game's own range
 * (SkillIds.FromIdentifier, vetted by SkillIds.Problem), records the calling plugin as its maker
 * and gives its name to the translations. Init patches Skills.Awake so every character's skill
 * list gets the definitions; lists already awake get them when a skill is added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Obladex.Core;
using Obladex.Localization;
using Obladex.Pure;

namespace Obladex.Content
{
  public static class CustomSkills
  {
    private static readonly Dictionary<int, Skills.SkillDef> Defs = new Dictionary<int, Skills.SkillDef>();
    /// <summary>Identifier of each id, for the "already used by" check.</summary>
    private static readonly Dictionary<int, string> Identifiers = new Dictionary<int, string>();

    /// <summary>How many custom skills were added.</summary>
    public static int Count { get { return Defs.Count; } }

    internal static void Init()
    {
      Patches.Apply("Skills", new List<PatchSpec>
      {
        PatchSpec.Of(typeof(Skills), "Awake", null, PatchKind.Postfix, typeof(CustomSkills), "SkillsAwakePostfix")
      });
    }

    /// <summary>
    /// Add a skill; its id comes from the identifier, so it is the same on every machine.
    /// Returns <see cref="Skills.SkillType.None"/> when the id cannot be used.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Skills.SkillType Add(SkillDefinition skill)
    {
      if (skill == null) throw new ArgumentNullException("skill");
      int id = SkillIds.FromIdentifier(skill.Identifier);
      string identifier;
      // The same identifier added again gives back its id.
      if (Identifiers.TryGetValue(id, out identifier) && identifier == skill.Identifier)
        return (Skills.SkillType)id;
      var vanilla = new List<int>();
      foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType))) vanilla.Add((int)type);
      string problem = SkillIds.Problem(id, vanilla, Identifiers);
      if (problem != null)
      {
        Log.Error("Skill '" + skill.Identifier + "' cannot be added: " + problem + ".");
        return Skills.SkillType.None;
      }
      var def = new Skills.SkillDef { m_skill = (Skills.SkillType)id, m_icon = skill.Icon, m_description = skill.Description, m_increseStep = skill.IncreaseStep };
      Defs[id] = def;
      Identifiers[id] = skill.Identifier;
      ContentRegistry.Record(Assembly.GetCallingAssembly(), ContentKind.Skill, skill.Identifier);
      // The game names a skill by the word "skill_" + its id.
      Translations.Add(Translations.Fallback, "skill_" + id, string.IsNullOrEmpty(skill.Name) ? skill.Identifier : skill.Name);
      foreach (var skills in UnityEngine.Object.FindObjectsOfType<Skills>())
        SkillsAwakePostfix(skills);
      return def.m_skill;
    }

    private static void SkillsAwakePostfix(Skills __instance)
    {
      foreach (var def in Defs.Values)
        if (!__instance.m_skills.Contains(def))
          __instance.m_skills.Add(def);
    }
  }
}
