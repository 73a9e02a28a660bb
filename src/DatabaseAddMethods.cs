using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PlayerColors
{
    /// <summary>
    /// Adds custom items, recipes and status effects to the ObjectDB
    /// </summary>
    public class DatabaseAddMethods
    {

        /// <summary>
        /// Adds a list of custom items to the game
        /// </summary>
        /// <param name="items">item prefabs</param>
        public void AddItems(List<GameObject> items)
        {
            foreach (var itemprefab in items)
            {
                AddItem(itemprefab);
            }
        }

        /// <summary>
        /// Adds List of Custom Crafting Recipes to the game
        /// </summary>
        /// <param name="recipes">recipes</param>
        public void AddRecipes(List<Recipe> recipes)
        {
            foreach (var recipe in recipes)
            {
                AddRecipe(recipe);
            }
        }
        
        /// <summary>
        /// Adds List of Custom Status Effects to the game
        /// </summary>
        /// <param name="statusEffects">status effects</param>
        public void AddStatuseffects(List<StatusEffect> statusEffects)
        {
            foreach (var statusEffect in statusEffects)
            {
                AddStatus(statusEffect);
            }
        }

        /// <summary>
        /// The database only counts as ready once it holds items, recipes and the "Amber" prefab.
        /// Until then, every Add call is skipped without a log.
        /// </summary>
        private bool IsObjectDBValid()
        {
            return ObjectDB.instance != null && 
                   ObjectDB.instance.m_items.Count != 0 && 
                   ObjectDB.instance.m_recipes.Count != 0 &&
                   ObjectDB.instance.GetItemPrefab("Amber") != null;
        }

        /// <summary>
        /// Adds Custom Status Effect to the game
        /// </summary>
        /// <param name="status">status effect</param>
        private void AddStatus(StatusEffect status)
        {
            // Calls made before the database is ready are dropped silently and must be repeated
            // later.
            if (!IsObjectDBValid())
            {
                return;
            }
            if (status != null)
            {
                // Duplicates are detected by name hash, so a status whose hash is already
                // registered is skipped even if it is a different instance.
                if (ObjectDB.instance.GetStatusEffect(status.m_nameHash) == null)
                {
                    ObjectDB.instance.m_StatusEffects.Add(status);
                }
            }
            else
            {
                Debug.LogError(Launch.projectName + ":  Status not found");
            }
        }


        /// <summary>
        /// Adds Custom Crafting Recipe to the game
        /// </summary>
        /// <param name="recipe">recipe</param>
        private void AddRecipe(Recipe recipe)
        {
            if (!IsObjectDBValid())
            {
                return;
            }
            if (recipe != null)
            {
                // Check existing item recipe by name
                if (ObjectDB.instance.m_recipes.Find(x => x.name == recipe.name) == null)
                {
                    // A recipe with no result item is dropped without a log.
                    if (recipe.m_item != null)
                    {
                        // Register recipe
                        ObjectDB.instance.m_recipes.Add(recipe);
                    }
                }
            }
            else
            {
                Debug.LogError(Launch.projectName + ":  Recipe not found");
            }
        }

        /// <summary>
        /// Adds a Custom Object (weapon, bag, whatever) to the game
        /// </summary>
        /// <param name="newPrefab">item</param>
        private void AddItem(GameObject newPrefab)
        {
            if (!IsObjectDBValid() || newPrefab == null)
            {
                return;
            }

            ItemDrop itemDrop = newPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Debug.LogError(Launch.projectName + ": " + newPrefab.name + " - ItemDrop not found on prefab");
                return;
            }

            if (itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                Debug.LogError(Launch.projectName + ": " + newPrefab.name + " - ItemData or SharedData is null");
                return;
            }

            ObjectDB db = ObjectDB.instance;
            // The Contains check keeps the list free of repeats. The two lookups below use indexer
            // assignment, so re-adding overwrites entries instead of throwing.
            if (!db.m_items.Contains(newPrefab))
                db.m_items.Add(newPrefab);
            // An existing entry with the same name hash is replaced by this prefab.
            db.m_itemByHash[BrivovelHashCompat.StableHash(newPrefab.name)] = newPrefab;
            // Keyed by the shared-data reference, which is why m_shared was required to be
            // non-null above.
            db.m_itemByData[itemDrop.m_itemData.m_shared] = newPrefab;
        }
    }
}
