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
        return info;
    }
}

/// <summary>The player's actions that only another plug-in makes possible.</summary>
public static class ModActions
{
    public static string Ride() => "no horse plug-in is installed";
    public static string Dismount() => "no horse plug-in is installed";
    public static string Draw() => "no bow animation plug-in is installed";
}
