/*
 * Loads an asset bundle embedded in the executing assembly, passes it to the race, body type and
 * tattoo managers, then pulls item and vfx prefabs from fixed paths inside it into lists. Each
 * prefab that loads is handed to ShaderReplacment.Replace, which records its materials for a later
 * shader swap. AddPrefabsToZnetScene then copies the collected item and vfx prefabs into the
 * scene's prefab list, skipping names whose hash is already registered. setupRavenGuide points a
 * prefab's GuidePoint child at a raven prefab found in the scene or taken from the workbench.
 * loadAssets has to run before AddPrefabsToZnetScene, because it fills the lists that method
 * reads.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace PlayerColors {
public class ModResourceLoader
{
    public AssetBundle assetBundle;
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<GameObject> roomPrefabs = new List<GameObject>();
    public List<GameObject> vfxPrefabs = new List<GameObject>();
    public List<Sprite> backgrounds = new List<Sprite>();
    public FxReplacment fxReplacment = new FxReplacment();
    public List<Recipe> recipes = new List<Recipe>();
    public List<StatusEffect> statusEffects = new List<StatusEffect>();
    public StatusEffect newBarleyStatus = null;
    public Sprite skillIconLockpicking;
    public Sprite skillIconEndurance;
    public Sprite skillIconForaging;
    public ShaderReplacment shaderReplacment = new ShaderReplacment();

    public void loadAssets()
    {
        // The resource is matched by the end of its manifest name, so only the suffix has to
        // match.
        assetBundle = GetAssetBundleFromResources("brivovelcharacteredit");


 
        

        // The three managers get the bundle before any prefab is loaded from it.
        RaceManager.Initialize(assetBundle);
        BodyTypeManager.Initialize(assetBundle);
        TattooManager.Initialize(assetBundle);


        // Base folder inside the bundle; loadItems and loadOther each append their own subfolder.
        string path = "Assets/Custom/BrivovelCharacterEdit/";
        loadItems(path);
        loadOther(path);
    }
    /// <summary>
    /// Only itemPrefabs and vfxPrefabs are added here, in that order; roomPrefabs is not touched.
    /// </summary>
    public void AddPrefabsToZnetScene(ZNetScene zNetScene) {
        validateAddedPrefabs(itemPrefabs, zNetScene);

        validateAddedPrefabs(vfxPrefabs, zNetScene);
        // The removal runs over the whole scene list, so it also drops null entries that were
        // there before this call.
        zNetScene.m_prefabs.RemoveAll(x => x == null); // clear existing nulls    
    }
    private void prepareOtherEffects(string mainPath)
    {
        string[] statusEffectNames = new string[]{ };

        foreach(string name in statusEffectNames)
        {
            StatusEffect statusEffect = assetBundle.LoadAsset<SE_Stats>(mainPath + "Status/"+name+".asset");
            if (statusEffect == null)
            {
                Launch.LogWarningOnce("Infrastructure/Resources/ModResourceLoader.cs:1", "Satus not found: "+name);
                continue;
            }
                
            statusEffects.Add(statusEffect);
        }
        
    }
    /// <summary>
    /// The duplicate check only consults m_namedPrefabs, keyed by the stable hash of the name, and
    /// this loop adds only to m_prefabs. Two same-named entries in the list are therefore both
    /// added unless the scene already knew that name.
    /// </summary>
    private void validateAddedPrefabs(List<GameObject> list, ZNetScene zNetScene) {
        foreach(GameObject el in list) {
            if(zNetScene.m_namedPrefabs.ContainsKey(BrivovelHashCompat.StableHash(el.name))) {
                Launch.LogWarningOnce("Infrastructure/Resources/ModResourceLoader.cs:2", "DUPLICATE: " + el.name);
                continue;                

            }
            zNetScene.m_prefabs.Add(el);

        }
    }

    /// <summary>
    /// Each sprite path is mainPath plus "screens/" plus the file name. With the base path this
    /// gives "Assets/Custom/BrivovelCharacterEdit/screens/meadows.png"; a missing file is logged
    /// and skipped.
    /// </summary>
    private void loadBackground(string mainPath) {
        string[] backgroundFiles = new string[]{
            "ashlands1.jpg",
            "ashlands2.png",
            "blackforest.png",
            "mistlands.jpg",
            "meadows.png"
        };
        foreach(string name in backgroundFiles)
        {
            Sprite background = assetBundle.LoadAsset<Sprite>(mainPath+"screens/"+name);
            if (background == null)
            {
                Launch.LogWarningOnce("Infrastructure/Resources/ModResourceLoader.cs:3", "Could not find background with name: "+name);
                continue;
            }
                
            backgrounds.Add(background);
        }
    }

    /// <summary>
    /// The hash lookup comes first, and the linear search by exact name covers prefabs that sit in
    /// m_prefabs but not in the hash table.
    /// </summary>
    private GameObject FindPrefabInZnet(string name, ZNetScene zNetScene) {
        GameObject prefab = null;
        zNetScene.m_namedPrefabs.TryGetValue(BrivovelHashCompat.StableHash(name), out prefab);
        if (prefab == null) {
            prefab = zNetScene.m_prefabs.Find(x => x.name == name);
        }
        return prefab;
    }
    /// <summary>
    /// A prefab named "Ravens" wins; otherwise the raven prefab assigned on the workbench's
    /// GuidePoint child is reused. Null comes back when neither source yields one.
    /// </summary>
    GameObject getRavenGuidePrefab(ZNetScene zNetScene) {
        string ravenName = "Ravens";
        GameObject folowingPrefab = FindPrefabInZnet(ravenName, zNetScene);
        if (folowingPrefab != null) {
            return folowingPrefab;
        }

        string copyFrom = "piece_workbench";
        GameObject workbench = FindPrefabInZnet(copyFrom, zNetScene);

        if(workbench!=null) {
            GameObject guide = workbench.transform.Find("GuidePoint").gameObject;
            if(guide!=null) {
                GuidePoint point = guide.GetComponent<GuidePoint>();
                if(point!=null){
                    return point.m_ravenPrefab;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Prefabs without a GuidePoint child are left unchanged and nothing is logged; only a missing
    /// raven prefab produces a warning.
    /// </summary>
    public void setupRavenGuide(GameObject gameObject, ZNetScene zNetScene) {
        GameObject folowingPrefab = null;
            
        Transform guideTransform = gameObject.transform.Find("GuidePoint");
        if (guideTransform == null) {
            return;
        }
        folowingPrefab = getRavenGuidePrefab(zNetScene);
        if (folowingPrefab == null) {
             Launch.LogWarningOnce("Infrastructure/Resources/ModResourceLoader.cs:4", "Ravens not found");
            return;
        }
        guideTransform.GetComponent<GuidePoint>().m_ravenPrefab = folowingPrefab;
    }

    private AssetBundle GetAssetBundleFromResources(string filename)
    {
        var execAssembly = Assembly.GetExecutingAssembly();
        // Single throws when no resource name ends with the file name, or when more than one does.
        var resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));
        // The bundle reads from the stream for as long as it is loaded, so the stream stays open.
        var stream = execAssembly.GetManifestResourceStream(resourceName);
        return AssetBundle.LoadFromStream(stream);
    }

    /// <summary>
    /// Each asset path is mainPath, then the name, then ".prefab". typeName only changes the
    /// warning text. A missing asset is skipped, and every found prefab goes through
    /// ShaderReplacment.Replace before it is added.
    /// </summary>
    private void addNewPrefabToCollection(
        string[] nameList,
        string mainPath,
        List<GameObject> prefabList,
        string typeName = "Prefab"
    )
    {
        foreach (string name in nameList)
        {
            GameObject gameobject = assetBundle.LoadAsset<GameObject>(mainPath+name+".prefab");
            if (gameobject == null)
            {
                Launch.LogWarningOnce("Infrastructure/Resources/ModResourceLoader.cs:5", "Could not find "+typeName+" with name: " + name);
                continue;
            }
            ShaderReplacment.Replace(gameobject);
            prefabList.Add(gameobject);
        }
        return;
    }



    private void loadItems(string basePath)
    {
        string itemsPath = basePath+"items/";
        // For a name "x" this loads "Assets/Custom/BrivovelCharacterEdit/items/x.prefab".
        addNewPrefabToCollection(ItemList.items, itemsPath, itemPrefabs, "item");
    }

    /// <summary>
    /// Vfx prefabs come from the "Other/" subfolder under the base path.
    /// </summary>
    private void loadOther(string basePath) {
        string otherPath = basePath+"Other/";

        string[] items = new string[]{ };
        addNewPrefabToCollection(items, otherPath, vfxPrefabs, "vfx");
    }
}
}
