// Stand-in for the game's characters: Character, Humanoid, Player and VisEquipment (the player's
// body model, its colours and the hair, beard and helmet items worn on the head socket).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the character's look and draws it. Player passes its look setters to VisEquipment. Each
/// LateUpdate, VisEquipment syncs the look through the ZDO, swaps the body model, hangs the hair,
/// beard and helmet items found through ObjectDB under the head socket, and tints body and hair
/// through property blocks. The view that owns the ZDO writes the look into it, and a copy that
/// does not own it overwrites its own fields from it every frame.
/// </summary>
public class Character : MonoBehaviour
{
    public ZNetView m_nview;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_perfectBlockEffect = new EffectList();
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_slideEffects = new EffectList();
    public EffectList m_tarEffects = new EffectList();
    public EffectList m_waterEffects = new EffectList();

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>Saved with the profile (a fresh table per player object).</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public VisEquipment m_visEquipment;
    /// <summary>What the player is attached to (a chair, a saddle), or null.</summary>
    public Transform m_attachPoint;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSkinColor(Vector3 color) => m_visEquipment.SetSkinColor(color);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHairColor(Vector3 color) => m_visEquipment.SetHairColor(color);
    public Vector3 GetHairColor() => m_visEquipment.m_hairColor;
    public void SetPlayerModel(int index) => m_visEquipment.SetModel(index);
    public int GetPlayerModel() => m_visEquipment.m_modelIndex;
    public void SetHair(string hair) => m_visEquipment.SetHairItem(hair);
    public void SetBeard(string beard) => m_visEquipment.SetBeardItem(beard);
    public string GetHair() => m_visEquipment.m_hairItem;
    public string GetBeard() => m_visEquipment.m_beardItem;
}

/// <summary>Draws the character: body model and colours, and the items on its sockets. The owner
/// publishes its look in its ZDO; another client's copy reads it from there.</summary>
public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public Transform m_leftHand, m_rightHand, m_helmet;
    public Transform m_backShield, m_backMelee, m_backTwohandedMelee, m_backBow, m_backTool, m_backAtgeir;

    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public string m_hairItem = string.Empty;
    public string m_beardItem = string.Empty;
    public string m_helmetItem = string.Empty;

    public int m_currentModelIndex = -1;
    public int m_currentHairItemHash, m_currentBeardItemHash, m_currentHelmetItemHash;
    public GameObject m_hairItemInstance, m_beardItemInstance, m_helmetItemInstance;
    public ZNetView m_nview;

    private Vector3 m_currentSkinColor = -Vector3.one, m_currentHairColor = -Vector3.one;
    private bool m_colorsDirty = true;

    private static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    private static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    private static readonly int s_hairColor = "HairColor".GetStableHashCode();
    private static readonly int s_hairItem = "HairItem".GetStableHashCode();
    private static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    private static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate() => UpdateVisuals();

    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHairItem(string name) => m_hairItem = name ?? string.Empty;
    public void SetBeardItem(string name) => m_beardItem = name ?? string.Empty;
    public void SetHelmetItem(string name) => m_helmetItem = name ?? string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        SyncNetwork();
        if (m_currentModelIndex != m_modelIndex) UpdateBaseModel();
        UpdateEquipmentVisuals();
        if (m_colorsDirty || m_currentSkinColor != m_skinColor || m_currentHairColor != m_hairColor) UpdateColors();
    }

    /// <summary>The owner writes its look into the ZDO, another client's copy takes it from there.</summary>
    private void SyncNetwork()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        if (m_nview.IsOwner())
        {
            zdo.Set(s_modelIndex, m_modelIndex);
            zdo.Set(s_skinColor, m_skinColor);
            zdo.Set(s_hairColor, m_hairColor);
            // Item names travel here as strings, while the game writes the stable hashes of the
            // names as ints.
            zdo.Set(s_hairItem, m_hairItem);
            zdo.Set(s_beardItem, m_beardItem);
            zdo.Set(s_helmetItem, m_helmetItem);
            return;
        }
        m_modelIndex = zdo.GetInt(s_modelIndex, m_modelIndex);
        m_skinColor = zdo.GetVec3(s_skinColor, m_skinColor);
        m_hairColor = zdo.GetVec3(s_hairColor, m_hairColor);
        m_hairItem = zdo.GetString(s_hairItem, m_hairItem);
        m_beardItem = zdo.GetString(s_beardItem, m_beardItem);
        m_helmetItem = zdo.GetString(s_helmetItem, m_helmetItem);
    }

    /// <summary>Puts the mesh and material of m_models[m_modelIndex] on the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBaseModel()
    {
        m_currentModelIndex = m_modelIndex;
        if (m_bodyModel == null || m_models == null || m_modelIndex < 0 || m_modelIndex >= m_models.Length || m_models[m_modelIndex] == null) return;
        m_bodyModel.sharedMesh = m_models[m_modelIndex].m_mesh;
        m_bodyModel.sharedMaterial = m_models[m_modelIndex].m_baseMaterial;
        m_colorsDirty = true;
    }

    /// <summary>Skin colour as _SkinColor on the body, hair colour as _HairColor on the hair and
    /// beard, both through property blocks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateColors()
    {
        m_colorsDirty = false;
        m_currentSkinColor = m_skinColor;
        m_currentHairColor = m_hairColor;
        if (m_bodyModel != null) Tint(m_bodyModel, "_SkinColor", m_skinColor);
        foreach (GameObject item in new[] { m_hairItemInstance, m_beardItemInstance })
            if (item != null)
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true)) Tint(r, "_HairColor", m_hairColor);
    }

    private static void Tint(Renderer renderer, string property, Vector3 color)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        block.SetColor(property, new Color(color.x, color.y, color.z, 1f));
        renderer.SetPropertyBlock(block);
    }

    /// <summary>Wears the hair, beard and helmet items on m_helmet, replacing an instance when
    /// its item changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        if (SetHeadItem(m_hairItem, ref m_currentHairItemHash, ref m_hairItemInstance) |
            SetHeadItem(m_beardItem, ref m_currentBeardItemHash, ref m_beardItemInstance))
            m_colorsDirty = true;
        // Hair and beard stay on under any helmet in this stub, while the game can hide them for
        // helmets whose item data asks for it.
        SetHeadItem(m_helmetItem, ref m_currentHelmetItemHash, ref m_helmetItemInstance);
    }

    private bool SetHeadItem(string item, ref int currentHash, ref GameObject instance)
    {
        int hash = string.IsNullOrEmpty(item) ? 0 : item.GetStableHashCode();
        if (hash == currentHash) return false;
        if (instance != null) Destroy(instance);
        currentHash = hash;
        instance = hash != 0 ? AttachItem(hash, 0, m_helmet) : null;
        return true;
    }

    /// <summary>A copy of the item prefab's "attach" child under the joint; null when the item
    /// is unknown or has nothing to show.</summary>
    private GameObject AttachItem(int itemHash, int variant, Transform joint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null || joint == null) return null;
        GameObject copy = Instantiate(attach.gameObject, joint, false);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);
        copy.GetComponentInChildren<IEquipmentVisual>()?.Setup(variant);
        return copy;
    }
}
