/*
 * Repoints effect prefab references on game objects to the prefab of the same name registered in a
 * ZNetScene. Each public Replace method looks for components on the given object, such as spawn
 * areas, destructibles, projectiles, plants, rocks, humanoids, footsteps, items and building
 * pieces. It passes each non-null effect list it finds to findEffectsAndChange, which swaps
 * entries in place. Entries whose name has no match keep their old prefab and cause a warning
 * through Launch.LogWarningOnce. The class holds no state, so its methods can be called in any
 * order and repeated.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PlayerColors
{
    public class FxReplacment
    { 

        /// <summary>
        /// SpawnArea, Destructible and Projectile are each checked on their own. An object carrying
        /// several of them gets every one processed, and a null object is ignored.
        /// </summary>
        public void ReplaceOnObject(GameObject gameObject, ZNetScene zNetScene)
        {
            if (gameObject == null) return;

            SpawnArea spawnArea = gameObject.GetComponent<SpawnArea>();
            if (spawnArea != null)
            {
                if (spawnArea.m_spawnEffects != null)
                {
                    findEffectsAndChange(spawnArea.m_spawnEffects.m_effectPrefabs, zNetScene);
                }
            }

            Destructible destructible = gameObject.GetComponent<Destructible>();
            if (destructible != null)
            {
                if(destructible.m_hitEffect != null)
                {
                    findEffectsAndChange(destructible.m_hitEffect.m_effectPrefabs, zNetScene);
                }
                if(destructible.m_destroyedEffect != null)
                {
                    findEffectsAndChange(destructible.m_destroyedEffect.m_effectPrefabs, zNetScene);
                }
            }

            // Projectiles carry three effect lists: target hits, water hits and what spawns on
            // hit. Each list is skipped when null.
            Projectile projectile = gameObject.GetComponent<Projectile>();
            if (projectile != null)
            {
                if(projectile.m_hitEffects != null)
                {
                    findEffectsAndChange(projectile.m_hitEffects.m_effectPrefabs, zNetScene);
                }
                if(projectile.m_hitWaterEffects != null)
                {
                    findEffectsAndChange(projectile.m_hitWaterEffects.m_effectPrefabs, zNetScene);
                }
                if(projectile.m_spawnOnHitEffects != null)
                {
                    findEffectsAndChange(projectile.m_spawnOnHitEffects.m_effectPrefabs, zNetScene);
                }
            }
        }

        /// <summary>
        /// Each component present goes to its own helper. An object with both a Destructible and a
        /// MineRock5 therefore has both updated.
        /// </summary>
        public void ReplaceOnVegetation(GameObject gameObject, ZNetScene zNetScene)
        { 
            Pickable pickable = gameObject.GetComponent<Pickable>();
            if (pickable != null)
            {
                fixPlant(pickable, zNetScene);
            }
            Destructible destructable = gameObject.GetComponent<Destructible>();
            if (destructable != null)
            {
                fixDestructible(destructable, zNetScene);
            }
            MineRock5 minerock5 = gameObject.GetComponent<MineRock5>();
            if (minerock5 != null)
            {
                fixMineRock5(minerock5, zNetScene);
            }
            MineRock mineRock = gameObject.GetComponent<MineRock>();
            if (mineRock != null)
            {
                fixMineRock(mineRock, zNetScene);
            }
        }

        /// <summary>
        /// Plants only expose the effects played when they are picked.
        /// </summary>
        private void fixPlant(Pickable pickable, ZNetScene zNetScene)
        {
            if (pickable.m_pickEffector != null)
            {
                findEffectsAndChange(pickable.m_pickEffector.m_effectPrefabs, zNetScene);
            }
        }

        private void fixDestructible(Destructible destructible, ZNetScene zNetScene)
        {
            if (destructible.m_hitEffect != null)
            {
                findEffectsAndChange(destructible.m_hitEffect.m_effectPrefabs, zNetScene);
            }
            if (destructible.m_destroyedEffect != null)
            {
                findEffectsAndChange(destructible.m_destroyedEffect.m_effectPrefabs, zNetScene);
            }
        }

        private void fixMineRock5(MineRock5 minerock5, ZNetScene zNetScene)
        {
            if (minerock5.m_hitEffect != null)
            {
                findEffectsAndChange(minerock5.m_hitEffect.m_effectPrefabs, zNetScene);
            }
            if (minerock5.m_destroyedEffect != null)
            {
                findEffectsAndChange(minerock5.m_destroyedEffect.m_effectPrefabs, zNetScene);
            }
        }

        private void fixMineRock(MineRock mineRock, ZNetScene zNetScene)
        {
            if (mineRock.m_hitEffect != null)
            {
                findEffectsAndChange(mineRock.m_hitEffect.m_effectPrefabs, zNetScene);
            }
            if (mineRock.m_destroyedEffect != null)
            {
                findEffectsAndChange(mineRock.m_destroyedEffect.m_effectPrefabs, zNetScene);
            }
        }

        /// <summary>
        /// Twelve humanoid effect lists are checked one by one, and each is skipped when null. Any
        /// FootStep on the same object is handled afterwards with its own loop, because its step
        /// effects hold plain GameObject arrays rather than EffectData entries.
        /// </summary>
        public void ReplaceOnMonster(GameObject gameObject, ZNetScene zNetScene)
        {
            if (gameObject == null)
            {
                // A missing object or a missing Humanoid only logs a warning and leaves everything
                // untouched.
                Launch.LogWarningOnce("Infrastructure/Resources/FxReplacment.cs:1", Launch.projectName + ":: GameObject not found");
            }
            else
            {
                Humanoid humanoid = gameObject.GetComponent<Humanoid>();
                if (humanoid == null) { Launch.LogWarningOnce("Infrastructure/Resources/FxReplacment.cs:2", Launch.projectName + ":: GameObject not found"); }
                else
                {
                    if (humanoid.m_dropEffects != null)
                        findEffectsAndChange(humanoid.m_dropEffects.m_effectPrefabs, zNetScene);                    
                    if (humanoid.m_backstabHitEffects != null)
                        findEffectsAndChange(humanoid.m_backstabHitEffects.m_effectPrefabs, zNetScene);                    
                    if (humanoid.m_consumeItemEffects != null)
                        findEffectsAndChange(humanoid.m_consumeItemEffects.m_effectPrefabs, zNetScene);                    
                    if (humanoid.m_critHitEffects != null)
                        findEffectsAndChange(humanoid.m_critHitEffects.m_effectPrefabs, zNetScene);
                    if (humanoid.m_deathEffects != null)
                        findEffectsAndChange(humanoid.m_deathEffects.m_effectPrefabs, zNetScene);
                    if (humanoid.m_hitEffects != null)
                        findEffectsAndChange(humanoid.m_hitEffects.m_effectPrefabs, zNetScene);
                    if (humanoid.m_jumpEffects != null)
                        findEffectsAndChange(humanoid.m_jumpEffects.m_effectPrefabs, zNetScene);
                    if (humanoid.m_perfectBlockEffect != null)
                        findEffectsAndChange(humanoid.m_perfectBlockEffect.m_effectPrefabs, zNetScene);
                    if (humanoid.m_pickupEffects != null)
                        findEffectsAndChange(humanoid.m_pickupEffects.m_effectPrefabs, zNetScene);
                    if (humanoid.m_slideEffects != null)
                        findEffectsAndChange(humanoid.m_slideEffects.m_effectPrefabs, zNetScene);
                    if (humanoid.m_tarEffects != null)
                        findEffectsAndChange(humanoid.m_tarEffects.m_effectPrefabs, zNetScene);
                    if (humanoid.m_waterEffects != null)
                        findEffectsAndChange(humanoid.m_waterEffects.m_effectPrefabs, zNetScene);

                    FootStep footstep = gameObject.GetComponent<FootStep>();
                    if (footstep != null)
                    {
                        foreach (var effect in footstep.m_effects)
                        {
                            // Each step's prefabs are copied into a list, patched by name and
                            // written back as a new array. Null slots stay null, and names not
                            // found in the global ZNetScene.instance keep their original prefab.
                            // For example, [A, null, B] with only B registered becomes [A, null,
                            // B'], where B' is the registered prefab.
                            List<GameObject> effectList = new List<GameObject>();
                            effectList.AddRange(effect.m_effectPrefabs);

                            for (int i = 0; i < effectList.Count; i++)
                            {
                                if (effectList[i] != null)
                                {
                                    string name = effectList[i].name;
                                    GameObject gameObjectNew = ZNetScene.instance.m_prefabs.Find(x => x.name == name);
                                    if (gameObjectNew == null)
                                    {
                                        continue;
                                    }
                                    effectList[i] = gameObjectNew;
                                }
                            }
                            effect.m_effectPrefabs = effectList.ToArray();
                        }
                    }
                }
                
               
            }

        }

        /// <summary>
        /// Items keep their effect lists on the shared item data, and five of them are patched:
        /// hit, terrain hit, hold start, trail start and block. The ItemDrop's item data and shared
        /// data are dereferenced directly, so both must be set.
        /// </summary>
        public void ReplaceOnItem(GameObject gameObject, ZNetScene zNetScene)
        {
            if (gameObject == null) return;

            ItemDrop itemDrop = gameObject.GetComponent<ItemDrop>();
            if (itemDrop == null)
                return;
            if (itemDrop.m_itemData.m_shared.m_hitEffect != null)
                findEffectsAndChange(itemDrop.m_itemData.m_shared.m_hitEffect.m_effectPrefabs, zNetScene);

            if(itemDrop.m_itemData.m_shared.m_hitTerrainEffect != null)
                findEffectsAndChange(itemDrop.m_itemData.m_shared.m_hitTerrainEffect.m_effectPrefabs, zNetScene);

            if (itemDrop.m_itemData.m_shared.m_holdStartEffect != null)
                findEffectsAndChange(itemDrop.m_itemData.m_shared.m_holdStartEffect.m_effectPrefabs, zNetScene);

            if (itemDrop.m_itemData.m_shared.m_trailStartEffect != null)
                findEffectsAndChange(itemDrop.m_itemData.m_shared.m_trailStartEffect.m_effectPrefabs, zNetScene);

            if (itemDrop.m_itemData.m_shared.m_blockEffect != null)
                findEffectsAndChange(itemDrop.m_itemData.m_shared.m_blockEffect.m_effectPrefabs, zNetScene);
        }

        /// <summary>
        /// For building pieces, the placement effect comes from Piece and the hit effect from
        /// WearNTear. Each is patched only if its component exists.
        /// </summary>
        public void ReplaceFxOnPiece(GameObject gameObject, ZNetScene zNetScene)
        {
            if (gameObject == null) return;

            Piece piece = gameObject.GetComponent<Piece>();
            if (piece != null)
            {
                if(piece.m_placeEffect != null)
                {
                    findEffectsAndChange(piece.m_placeEffect.m_effectPrefabs, zNetScene);
                }
            }

            WearNTear wearNTear = gameObject.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                if(wearNTear.m_hitEffect != null)
                {
                    findEffectsAndChange(wearNTear.m_hitEffect.m_effectPrefabs, zNetScene);
                }
            }
        }

        /// <summary>
        /// This swap is used by every method except the footstep loop. EffectData entries are
        /// changed in place, so the EffectList owning the array sees the new prefabs without
        /// reassignment. Each entry does a linear Find over zNetScene.m_prefabs, skips null scene
        /// prefabs and takes the first name match.
        /// </summary>
        private void findEffectsAndChange(EffectList.EffectData[] effects, ZNetScene zNetScene)
        {
            // A null or empty array is a no-op.
            if (effects == null || effects.Length == 0) return;            
            foreach (var effect in effects)
            {
                if (effect.m_prefab != null)
                {
                    string name = effect.m_prefab.name;
                    GameObject gameObject = zNetScene.m_prefabs.Find(x => x != null && x.name == name);
                    if (gameObject != null)
                    {
                        effect.m_prefab = gameObject;
                    }
                    else
                    {
                        // Every unmatched name is reported under the same warning key.
                        Launch.LogWarningOnce("Infrastructure/Resources/FxReplacment.cs:3", "Coulnt not find in Znet fx name:" + name);
                    }
                }
            }
        }
    }
}
