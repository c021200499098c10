// A user's mod as the host finds it under BepInEx/plugins: marked for the join check, it adds a bar
// made in the game's smelter from the game's copper ore.
using BepInEx;
using Obladex.Compat;
using Obladex.Content;
using Obladex.Pure;
using UnityEngine;

[BepInPlugin("jobs.mod", "Jobs mod", "1.2.0")]
[BepInDependency("dalsalix.obladex")]
[ObladexMod(ModRequirement.EveryoneMustHave, VersionMatch.Minor, MinimumOtherVersion = "1.1.0", ThunderstorePackage = "Jobs-Mod")]
public class JobsMod : BaseUnityPlugin
{
    private void Awake()
    {
        var bar = new GameObject("jobs_Bar");
        bar.SetActive(false);
        bar.AddComponent<ZNetView>();
        bar.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_jobs_bar";
        Items.Add(bar, new RecipeDef());
        Conversions.AddSmelter("CopperOre", "jobs_Bar");
    }
}
