/*
 * Resolves the crafting station components of fixed prefab names into static fields. setupTables
 * stores either a scene or a plain prefab list and then fills every field in one pass. Lookups use
 * the scene when one is given, otherwise the list. A station that is not found leaves its field
 * null and is logged as a warning.
 */
using System.Collections.Generic;
using UnityEngine;
using static Utils;

namespace PlayerColors {
public class TableMapper {

    public static List<GameObject> list = new List<GameObject>();
    public static CraftingStation cauldron = null;
    public static CraftingStation workbench = null;
    public static CraftingStation heavyWorkbench = null;
    public static CraftingStation forge = null;
    public static CraftingStation ironworks = null;
    public static CraftingStation blackforge = null;
    public static CraftingStation stoneCutter = null;
    public static CraftingStation artisian = null;
    public static CraftingStation magetable = null;
    public static CraftingStation runeforge = null;
    public static CraftingStation tannery = null;
    public static CraftingStation fletcher = null;
    public static CraftingStation grill = null;
    public static CraftingStation alchemylab = null;
    public static CraftingStation shamantable = null;
    public static CraftingStation foodtable = null;




    public static ZNetScene zNetScene = null;

    /// <summary>
    /// The scene takes precedence, and the list is only searched when zNetScene is null. Each call
    /// overwrites every station field.
    /// </summary>
    public static void setupTables(ZNetScene zNetScene = null, List<GameObject> list = null) {
        TableMapper.zNetScene = zNetScene;
        TableMapper.list = list;
        prepareTables();
    }

    /// <summary>
    /// The hash lookup comes first, and the exact-name search over m_prefabs catches prefabs
    /// missing from the hash table.
    /// </summary>
    private static GameObject FindPrefabInZnet(string name, ZNetScene zNetScene) {
        GameObject prefab = null;
        zNetScene.m_namedPrefabs.TryGetValue(BrivovelHashCompat.StableHash(name), out prefab);
        if (prefab == null) {
            prefab = zNetScene.m_prefabs.Find(x => x.name == name);
        }
        return prefab;
    }

    private static CraftingStation FindStation(string name) {
        GameObject gameObject = null;
        if (zNetScene != null) {
            gameObject = FindPrefabInZnet(name, zNetScene);

        } else {
            gameObject =  list.Find(x => x.name == name);
        }
        if (gameObject != null) {
            // A prefab that is found but has no CraftingStation component yields null without a
            // warning.
            return gameObject.GetComponent<CraftingStation>();
        } else {
            Launch.LogWarningOnce("Infrastructure/Resources/TableMapper.cs:1", "TableMapper - Station not found: "+name);
        }
        return null;
    }

    /// <summary>
    /// Field names do not always match the prefab names. For example, ironworks reads
    /// "piece_metalworks_bal" and alchemylab reads "piece_MeadCauldron".
    /// </summary>
    private static void prepareTables() {
        cauldron = FindStation("piece_cauldron");
        workbench = FindStation("piece_workbench");
        heavyWorkbench = FindStation("piece_heavy_workbench_bal");
        forge = FindStation("forge");
        ironworks = FindStation("piece_metalworks_bal");
        blackforge = FindStation("blackforge");
        stoneCutter = FindStation("piece_stonecutter");
        artisian = FindStation("piece_artisanstation");
        runeforge = FindStation("piece_runeforge_bal");
        magetable = FindStation("piece_magetable");
        tannery = FindStation("piece_tannery_bal");
        fletcher = FindStation("piece_fletcher_bal");
        shamantable = FindStation("piece_shamantable_bal");
        foodtable = FindStation("piece_preptable");
        grill = FindStation("piece_grill_bal");
        alchemylab = FindStation("piece_MeadCauldron");
    }
}
}
