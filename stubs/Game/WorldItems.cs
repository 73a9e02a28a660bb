// Stand-in for the game's item and prefab tables (ZNetScene, ObjectDB, ItemDrop, Recipe, status
// effects, effect lists and the scene components that carry them), plus its stable string hash.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Hashes names and keeps the tables that find prefabs, items and status effects by them. ZNetScene
/// and ObjectDB fill their hash dictionaries in Awake. ObjectDB rebuilds its dictionaries in
/// UpdateRegisters, which also runs after CopyOtherDB, so lists edited by hand stay unseen until it
/// is called.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>The game's stable string hash (here FNV-1a over the chars; the same in every run).</summary>
    public static int GetStableHashCode(this string str)
    {
        // A null string gives 0 here, while the game's version reads the string's length and so
        // throws on null.
        if (str == null) return 0;
        unchecked
        {
            // The values differ from the game's hash, which runs two interleaved multiply-xor
            // chains over alternate chars, so nothing may depend on particular hash numbers.
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public static class Utils
{
    public static Vector3 ColorToVec3(Color c) => new Vector3(c.r, c.g, c.b);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>Fills m_namedPrefabs from m_prefabs by the stable hash of the name (first one wins).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab == null) continue;
            int hash = prefab.name.GetStableHashCode();
            if (!m_namedPrefabs.ContainsKey(hash)) m_namedPrefabs.Add(hash, prefab);
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>A world's database takes the menu's lists (as when a world loads).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null) continue;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData?.m_shared != null) m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject p) ? p : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.m_nameHash == nameHash);

    /// <summary>Items of a type whose prefab name starts with the given text (the creator's style lists).</summary>
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && item.name.StartsWith(startWith, StringComparison.Ordinal))
                list.Add(drop);
        }
        return list;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, TwoHandedWeapon, Torch, Tool, Attach_Atgeir }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_variant;
        public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType;
            public int m_toolTier;
            public int m_maxStackSize = 1;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public int m_nameHash;
}

public class SE_Stats : StatusEffect { }

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public interface IEquipmentVisual
{
    void Setup(int style);
}

public class Pickable : MonoBehaviour { public EffectList m_pickEffector = new EffectList(); }
public class Destructible : MonoBehaviour { public EffectList m_hitEffect = new EffectList(); public EffectList m_destroyedEffect = new EffectList(); }
public class MineRock : MonoBehaviour { public EffectList m_hitEffect = new EffectList(); public EffectList m_destroyedEffect = new EffectList(); }
public class MineRock5 : MonoBehaviour { public EffectList m_hitEffect = new EffectList(); public EffectList m_destroyedEffect = new EffectList(); }
public class WearNTear : MonoBehaviour { public EffectList m_hitEffect = new EffectList(); }
public class Piece : MonoBehaviour { public EffectList m_placeEffect = new EffectList(); }
public class SpawnArea : MonoBehaviour { public EffectList m_spawnEffects = new EffectList(); }
public class Projectile : MonoBehaviour { public EffectList m_hitEffects = new EffectList(); public EffectList m_hitWaterEffects = new EffectList(); public EffectList m_spawnOnHitEffects = new EffectList(); }
public class GuidePoint : MonoBehaviour { public GameObject m_ravenPrefab; }
public class ZSyncAnimation : MonoBehaviour { }

public class FootStep : MonoBehaviour
{
    public List<StepEffect> m_effects = new List<StepEffect>();

    [Serializable]
    public class StepEffect
    {
        public string m_name = string.Empty;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }
}
