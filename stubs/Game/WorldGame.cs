// Stand-in for the game's content and scene loading (stand-in only, no game counterpart): builds in
// code the game's shaders, its Player prefab and a few of its items, the start scene's ZNetScene,
// ObjectDB and Localization, and the world load that spawns the local player.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameWorld
{
    /// <summary>The game's shaders (Shader.Find finds them), then Unity built-ins the game runs with.</summary>
    public static readonly string[] ShaderNames =
    {
        "Custom/Player", "Custom/Creature", "Custom/Hair", "Custom/Piece", "Custom/Vegetation",
        "Particles/Standard Unlit2", "Particles/Standard Surface", "Lux Lit Particles/Bumped", "Lux Lit Particles/Tess Bumped",
        "Standard", "Unlit/Transparent", "UI/Default",
    };
    public static readonly string[] ItemNames = { "Amber", "HairNone", "Hair1", "Hair2", "Hair3", "BeardNone", "Beard1", "Beard2", "Beard3", "BeardFull", "HelmetLeather", "HelmetPointyHat", "HelmetHood" };

    public static GameObject PlayerPrefab { get; private set; }
    public static List<GameObject> ItemPrefabs { get; private set; }
    public static List<Recipe> Recipes { get; private set; }
    public static Material HairMaterial { get; private set; }

    /// <summary>Builds the game's content once (shaders, items, recipe, the Player prefab).</summary>
    public static void BuildContent()
    {
        if (PlayerPrefab != null) return;
        foreach (string shader in ShaderNames) Shader.Register(shader);
        HairMaterial = new Material(Shader.Find("Custom/Hair")) { name = "PlayerHair_mat" }.Declare("_MainTex", "_HairColor");
        HairMaterial.SetTexture("_MainTex", new Texture2D(512, 512) { name = "PlayerHair_d" });
        ItemPrefabs = new List<GameObject>();
        foreach (string name in ItemNames) ItemPrefabs.Add(MakeItem(name));
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_Amber";
        recipe.m_item = ItemPrefabs[0].GetComponent<ItemDrop>();
        Recipes = new List<Recipe> { recipe };
        PlayerPrefab = MakePlayer();
    }

    private static GameObject MakeItem(string name)
    {
        GameObject go = GameObject.CreateAsset(name, typeof(ItemDrop));
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        bool style = name.StartsWith("Hair", StringComparison.Ordinal) || name.StartsWith("Beard", StringComparison.Ordinal);
        bool helmet = name.StartsWith("Helmet", StringComparison.Ordinal);
        shared.m_name = "$" + (style ? "customization_" : "item_") + name.ToLowerInvariant();
        shared.m_itemType = style ? ItemDrop.ItemData.ItemType.Customization : helmet ? ItemDrop.ItemData.ItemType.Helmet : ItemDrop.ItemData.ItemType.Material;
        shared.m_toolTier = name == "BeardFull" ? 1 : 0; // above m_hairToolTier (0)
        if (style && !name.EndsWith("None", StringComparison.Ordinal) || helmet)
        {
            GameObject attach = Child(go.transform, "attach").gameObject;
            attach.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name.ToLowerInvariant() };
            attach.AddComponent<MeshRenderer>().sharedMaterials = new[] { helmet ? new Material(Shader.Find("Custom/Creature")) { name = name + "_mat" } : HairMaterial };
            // Helmets are authored larger than their socket; the hood's cloth hangs from its attach.
            if (helmet) attach.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
            if (name == "HelmetHood") attach.AddComponent<Cloth>();
        }
        return go;
    }

    private static Transform Child(Transform parent, string name, float y = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, y, 0f);
        return go.transform;
    }

    /// <summary>The Player prefab: Player, ZNetView, VisEquipment; "Visual" with the skeleton, the
    /// sockets and the "body" SkinnedMeshRenderer.</summary>
    private static GameObject MakePlayer()
    {
        GameObject go = GameObject.CreateAsset("Player", typeof(Player), typeof(ZNetView), typeof(VisEquipment));
        Transform visual = Child(go.transform, "Visual");
        Transform armature = Child(visual, "Armature");
        var bones = new List<Transform>();
        Transform Bone(Transform parent, string name, float y) { Transform t = Child(parent, name, y); bones.Add(t); return t; }
        Transform hips = Bone(armature, "Hips", 1f);
        Transform spine2 = Bone(Bone(Bone(hips, "Spine", 0.1f), "Spine1", 0.15f), "Spine2", 0.15f);
        Transform head = Bone(Bone(spine2, "Neck", 0.2f), "Head", 0.1f);
        Transform[] hands = new Transform[2];
        string[] sides = { "Left", "Right" };
        for (int i = 0; i < 2; i++)
        {
            string s = sides[i];
            hands[i] = Bone(Bone(Bone(Bone(spine2, s + "Shoulder", 0.15f), s + "Arm", 0f), s + "ForeArm", -0.25f), s + "Hand", -0.25f);
            Bone(Bone(Bone(hips, s + "UpLeg", -0.05f), s + "Leg", -0.45f), s + "Foot", -0.45f);
        }

        VisEquipment vis = go.GetComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_leftHand = Child(hands[0], "LeftHand_Attach");
        vis.m_rightHand = Child(hands[1], "RightHand_Attach");
        vis.m_helmet = Child(head, "Helmet_attach");
        vis.m_backShield = Child(spine2, "BackShield_attach");
        vis.m_backMelee = Child(spine2, "BackOneHanded_attach");
        vis.m_backTwohandedMelee = Child(spine2, "BackTwohanded_attach");
        vis.m_backBow = Child(spine2, "BackBow_attach");
        vis.m_backTool = Child(spine2, "BackTool_attach");
        vis.m_backAtgeir = Child(spine2, "BackAtgeir_attach");

        vis.m_models = new[] { Model("male"), Model("female") };
        SkinnedMeshRenderer body = Child(visual, "body").gameObject.AddComponent<SkinnedMeshRenderer>();
        body.bones = bones.ToArray();
        body.rootBone = hips;
        body.sharedMesh = vis.m_models[0].m_mesh;
        body.sharedMaterials = new[] { vis.m_models[0].m_baseMaterial };
        vis.m_bodyModel = body;
        go.GetComponent<Player>().m_visEquipment = vis;
        return go;
    }

    private static VisEquipment.PlayerModel Model(string kind)
    {
        Material material = new Material(Shader.Find("Custom/Player")) { name = "Player_" + kind + "_mat" }.Declare("_MainTex", "_SkinColor", "_BumpMap");
        material.SetTexture("_MainTex", new Texture2D(1024, 1024) { name = "PlayerSkin_" + kind + "_d" });
        return new VisEquipment.PlayerModel { m_mesh = new Mesh { name = "body_" + kind }, m_baseMaterial = material };
    }

    /// <summary>The game's start scene: ZNet, ZNetScene (Player and item prefabs), ObjectDB (items
    /// and recipe) as live objects, so their Awake runs; Localization set up in English.</summary>
    public static void BootMenuScene()
    {
        BuildContent();
        new GameObject("_ZNet").AddComponent<ZNet>();
        var sceneGo = new GameObject("_NetScene");
        sceneGo.SetActive(false);
        ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(PlayerPrefab);
        scene.m_prefabs.AddRange(ItemPrefabs);
        sceneGo.SetActive(true);
        NewObjectDB(ItemPrefabs, Recipes);
        Localization.instance = new Localization();
        Localization.instance.SetupLanguage("English");
    }

    private static ObjectDB NewObjectDB(List<GameObject> items, List<Recipe> recipes)
    {
        var go = new GameObject("_GameMain");
        go.SetActive(false);
        ObjectDB db = go.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        db.m_recipes.AddRange(recipes);
        go.SetActive(true);
        return db;
    }

    /// <summary>Loads a world: a fresh ObjectDB copies the menu's (which goes), a previous local
    /// player goes, and the local player spawns from the Player prefab with the profile's data.</summary>
    public static Player StartWorld(PlayerProfile profile)
    {
        ObjectDB menu = ObjectDB.instance;
        ObjectDB world = NewObjectDB(new List<GameObject>(), new List<Recipe>());
        if (menu != null)
        {
            world.CopyOtherDB(menu);
            UnityEngine.Object.Destroy(menu.gameObject);
        }
        if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        // The world scene replaces the main menu and its preview player.
        if (FejdStartup.instance != null) UnityEngine.Object.Destroy(FejdStartup.instance.gameObject);
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : PlayerPrefab;
        Player player = UnityEngine.Object.Instantiate(prefab).GetComponent<Player>();
        Player.m_localPlayer = player;
        profile.LoadPlayerData(player);
        Profile = profile;
        return player;
    }

    /// <summary>The played character's profile; the game saves the local player into it on quitting.</summary>
    public static PlayerProfile Profile { get; private set; }

    public static void Quit()
    {
        if (Profile == null || Player.m_localPlayer == null) return;
        Profile.SavePlayerData(Player.m_localPlayer);
        Profile.Save();
    }

    /// <summary>Another client's copy of the local player: a second instance of the prefab on the
    /// same ZDO, not its owner, loaded from nothing but the network data.</summary>
    public static Player SpawnRemote()
    {
        Player local = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : PlayerPrefab;
        Player remote = UnityEngine.Object.Instantiate(prefab).GetComponent<Player>();
        remote.GetComponent<ZNetView>().BindRemote(local.m_nview.GetZDO());
        return remote;
    }
}
