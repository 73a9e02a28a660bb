// Stand-in for the other installed plug-ins that the code detects: the host registers each one
// under its GUID and version, as BepInEx's chainloader lists them.
using BepInEx;
using BepInEx.Bootstrap;

public static class ModRegistry
{
    public static PluginInfo Register(string guid, string version)
    {
        var info = new PluginInfo { Metadata = new BepInPlugin(guid, guid, version) };
        Chainloader.PluginInfos[guid] = info;
        // That plug-in's object; its BaseUnityPlugin constructor takes this row as its own.
        if (guid == "seneaL.valheim.ui") new UnityEngine.GameObject("SeneaL UI").AddComponent<SeneaLUI.SeneaLUiPlugin>();
        System.Type plugin = guid == "Raelaziel.OdinHorse" ? typeof(OdinHorse.OdinHorsePlugin)
            : guid == "windstride.bowanimations" ? typeof(Windstrides.WindstridesPlugin)
            : guid == "MidnightsFX.ValheimEnforcer" ? typeof(ValheimEnforcer.ValheimEnforcerPlugin) : null;
        if (plugin != null) new UnityEngine.GameObject(guid).AddComponent(plugin);
        return info;
    }
}

/// <summary>The player's actions that only another plug-in makes possible.</summary>
public static class ModActions
{
    public static string Ride()
    {
        if (!Chainloader.PluginInfos.ContainsKey("Raelaziel.OdinHorse")) return "no horse plug-in is installed";
        Player player = Player.m_localPlayer;
        if (player == null) return "no local player: play a character first";
        if (OdinHorse.Horse.IsRiding(player)) return "already riding";
        OdinHorse.Horse.Spawn(player.transform.position).Mount(player);
        return "riding a horse";
    }

    public static string Dismount()
    {
        if (!Chainloader.PluginInfos.ContainsKey("Raelaziel.OdinHorse")) return "no horse plug-in is installed";
        Player player = Player.m_localPlayer;
        if (!OdinHorse.Horse.IsRiding(player)) return "not riding";
        player.m_attachPoint.GetComponentInParent<OdinHorse.Horse>().Dismount();
        return "dismounted";
    }

    public static string Draw()
    {
        if (!Chainloader.PluginInfos.ContainsKey("windstride.bowanimations")) return "no bow animation plug-in is installed";
        Player player = Player.m_localPlayer;
        if (player == null) return "no local player: play a character first";
        Windstrides.BowDrawDriver driver = player.GetComponent<Windstrides.BowDrawDriver>();
        if (driver == null) driver = player.gameObject.AddComponent<Windstrides.BowDrawDriver>();
        return driver.Draw();
    }
}
