/*
 * Uses Harmony to hook the game's equipment-visual setters so that, when a slot's item changes, a
 * mesh effect chosen by an index stored in the owner's ZDO is attached to the new item object.
 * Each patch class pairs a Prefix with a Postfix. The Prefix compares the incoming hash with the
 * current one and raises a static Transfer flag. The Postfix runs after the original setter,
 * clears the flag and instantiates the effect. The flag is one static per patch class, shared by
 * every VisEquipment, so each Postfix depends on its own Prefix having run in the same call.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PriteTix
{
    public partial class PriteTix : BaseUnityPlugin
    {
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightHandEquiped))]
        private static class VisEquipment_SetRightHandEquiped_Patch
        {
            /// <summary>
            /// Stays false when the same item is set again, so an unchanged hand gets no second
            /// effect.
            /// </summary>
            private static bool Transfer;
            private static void Prefix(VisEquipment __instance, int hash)
            {
                // A Prefix runs before the original setter, so m_currentRightItemHash still holds
                // the old value here; for example, an old value of 0 and an incoming 1234 raise
                // the flag.
                if (__instance.m_currentRightItemHash != hash) Transfer = true;
            }
            private static void Postfix(VisEquipment __instance)
            {
                if (!Transfer) return;
                // Cleared before any early return so that a later call with an unchanged hash
                // cannot act on a stale true.
                Transfer = false;
                if (!__instance.m_nview || __instance.m_nview.m_zdo == null) return;
                // Unity's implicit bool is false for a missing or destroyed object, so an emptied
                // hand gets no effect.
                if (__instance.m_rightItemInstance)
                {
                    int r = __instance.m_nview.m_zdo.GetInt("TMGrightitem");
                    // Values of 0 or less mean no effect, and GetEffect is not called for them.
                    GameObject effectPrefab = r > 0 ? TransmogUI.GetEffect(r) : null;
                    if (effectPrefab != null)
                    {
                        // Parenting to the item instance makes effect.transform.parent the item
                        // object, which is then handed to the updater as MeshObject.
                        var effect = Instantiate(effectPrefab, __instance.m_rightItemInstance.transform);
                        var comp = effect.GetComponent<PSMeshRendererUpdater>();
                        comp.MeshObject = effect.transform.parent.gameObject;
                        // Called only after MeshObject is set, so the updater works on the item's
                        // mesh.
                        comp.UpdateMeshEffect();
                    }
                    
                }
            }
        }
        
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftHandEquiped))]
        private static class VisEquipment_SetLeftHandEquiped_Patch
        {
            private static bool Transfer;
            private static void Prefix(VisEquipment __instance, int hash)
            {
                if (__instance.m_currentLeftItemHash != hash) Transfer = true;
            }
            /// <summary>
            /// Uses the Transfer flag, so it acts only after its Prefix has set it; the flag
            /// is cleared before any work so each change adds effects once.
            /// </summary>
            private static void Postfix(VisEquipment __instance)
            {
                if (!Transfer) return;
                Transfer = false;
                if (!__instance.m_nview || __instance.m_nview.m_zdo == null) return;

                if (__instance.m_leftItemInstance)
                {
                    // Each slot reads its own ZDO key, so the two hands can carry different
                    // effects.
                    int index = __instance.m_nview.m_zdo.GetInt("TMGleftitem", 0);
                    if (index > 0)
                    {
                        GameObject effect = Instantiate(TransmogUI.GetEffect(index), __instance.m_leftItemInstance.transform);
                        var comp = effect.GetComponent<PSMeshRendererUpdater>();
                        comp.MeshObject = effect.transform.parent.gameObject;
                        comp.UpdateMeshEffect();
                    }
                }
            }
        }
        
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetHelmetEquiped))]
        private static class VisEquipment_SetHelmetEquiped_Patch
        {
            private static bool Transfer;

            private static void Prefix(VisEquipment __instance, int hash)
            {
                // Compared against the helmet hash as it stood before the original setter ran.
                if (__instance.m_currentHelmetItemHash!= hash)
                    Transfer = true;
            }
            private static void Postfix(VisEquipment __instance)
            {
                // Without a network view and its ZDO there is no stored effect index to read, so
                // the flag is cleared and nothing is added.
                if (!Transfer) return;
                Transfer = false;
                if (!__instance.m_nview || __instance.m_nview.m_zdo == null) return;

                if (__instance.m_helmetItemInstance)
                {
                    int index = __instance.m_nview.m_zdo.GetInt("TMGhelmetitem", 0);
                    if (index > 0)
                    {
                        // The effect becomes a child of the helmet object, and that helmet object
                        // later becomes the updater's MeshObject.
                        GameObject effect = Instantiate(TransmogUI.GetEffect(index), __instance.m_helmetItemInstance.transform);
                        var comp = effect.GetComponent<PSMeshRendererUpdater>();
                        // On armor slots the effect's child particle system objects are switched
                        // off before the mesh is bound, so only the updater's mesh binding is
                        // applied.
                        foreach (var ch in effect.GetComponentsInChildren<ParticleSystem>())
                        {
                            ch.gameObject.SetActive(false);
                        }
                        comp.MeshObject = effect.transform.parent.gameObject;
                        comp.UpdateMeshEffect();
                    }
                }
            }
        }
        
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetShoulderEquiped))]
        private static class VisEquipment_SetShoulderEquiped_Patch
        {
            private static bool Transfer;

            private static void Prefix(VisEquipment __instance, int hash)
            {
                if (__instance.m_currentShoulderItemHash!= hash)
                    Transfer = true;
            }
            
            private static void Postfix(VisEquipment __instance)
            {
                if (!Transfer) return;
                Transfer = false;
                if (!__instance.m_nview || __instance.m_nview.m_zdo == null) return;

                // Shoulder items can have several instances, and the block is skipped when the
                // list is null or empty.
                if (__instance.m_shoulderItemInstances != null && __instance.m_shoulderItemInstances.Count > 0)
                {
                    int index = __instance.m_nview.m_zdo.GetInt("TMGshoulderitem", 0);
                    if (index > 0)
                    {
                        // Each instance gets its own copy of the effect, and all copies use the
                        // same stored index.
                        foreach (var cape in __instance.m_shoulderItemInstances)
                        {

                            GameObject effect = Instantiate(TransmogUI.GetEffect(index), cape.transform);
                            var comp = effect.GetComponent<PSMeshRendererUpdater>();
                            foreach (var ch in effect.GetComponentsInChildren<ParticleSystem>())
                            {
                                ch.gameObject.SetActive(false);
                            }
                            comp.MeshObject = effect.transform.parent.gameObject;
                            comp.UpdateMeshEffect();
                        }
                    }
                }
            }
        }
        
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLegEquiped))]
        private static class VisEquipment_SetLegEquiped_Patch
        {
            private static bool Transfer;
            private static void Prefix(VisEquipment __instance, int hash)
            {
                // Same change test as the other slots: an equal hash leaves the flag unset and the
                // Postfix does nothing.
                if (__instance.m_currentLegItemHash != hash)
                    Transfer = true;
            }
            private static void Postfix(VisEquipment __instance)
            {
                if (!Transfer) return;
                Transfer = false;
                if (!__instance.m_nview || __instance.m_nview.m_zdo == null) return;
                
                // Leg items, like shoulders, may have several instances, and each one is handled
                // separately.
                if (__instance.m_legItemInstances != null && __instance.m_legItemInstances.Count > 0)
                {
                    int index = __instance.m_nview.m_zdo.GetInt("TMGlegitem", 0);
                    if (index > 0)
                    {
                        foreach (var leg in __instance.m_legItemInstances)
                        {
                            GameObject effect = Instantiate(TransmogUI.GetEffect(index), leg.transform);
                            var comp = effect.GetComponent<PSMeshRendererUpdater>();
                            foreach (var ch in effect.GetComponentsInChildren<ParticleSystem>())
                            {
                                ch.gameObject.SetActive(false);
                            }
                            comp.MeshObject = effect.transform.parent.gameObject;
                            comp.UpdateMeshEffect();
                        }
                    }
                }
            }
        }

                
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetBackEquiped))]
        private static class VisEquipment_SetBackEquiped_Patch
        {
            private static bool Transfer;
            /// <summary>
            /// Back items carry two hashes plus a left variant, and a change in any of the three
            /// raises the flag; for example, only the left variant going from 0 to 1 is enough.
            /// </summary>
            private static void Prefix(VisEquipment __instance, int leftItem, int rightItem, int leftVariant)
            {
                if (
                    __instance.m_currentLeftBackItemHash != leftItem || 
                    __instance.m_currentRightBackItemHash != rightItem ||
                    __instance.m_currentLeftBackItemVariant != leftVariant
                    )
                    Transfer = true;
            }
            private static void Postfix(VisEquipment __instance)
            {
                if (!Transfer) return;
                Transfer = false;
                if (!__instance.m_nview || __instance.m_nview.m_zdo == null) return;
                
                // The left and right back items read separate keys, so each side can have a
                // different effect or none.
                if (__instance.m_leftBackItemInstance)
                {
                    int index = __instance.m_nview.m_zdo.GetInt("TMGleftbackitem", 0);
                    if (index > 0)
                    {
                        GameObject effect = Instantiate(TransmogUI.GetEffect(index), __instance.m_leftBackItemInstance.transform);
                        var comp = effect.GetComponent<PSMeshRendererUpdater>();
                        comp.MeshObject = effect.transform.parent.gameObject;
                        comp.UpdateMeshEffect();
                    }
                }
                // Checked independently of the left side, so one missing back item does not stop
                // the other.
                if (__instance.m_rightBackItemInstance)
                {
                    int index = __instance.m_nview.m_zdo.GetInt("TMGrightbackitem", 0);
                    if (index > 0)
                    {
                        GameObject effect = Instantiate(TransmogUI.GetEffect(index), __instance.m_rightBackItemInstance.transform);
                        var comp = effect.GetComponent<PSMeshRendererUpdater>();
                        comp.MeshObject = effect.transform.parent.gameObject;
                        comp.UpdateMeshEffect();
                    }
                }
            }
        }

        
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetChestEquiped))]
        private static class VisEquipment_SetChestEquiped_Patch
        {
            private static bool Transfer;
            private static void Prefix(VisEquipment __instance, int hash)
            {
                if (__instance.m_currentChestItemHash !=  hash)
                    Transfer = true;
            }

            private static void Postfix(VisEquipment __instance)
            {
                if (!Transfer) return;
                Transfer = false;
                if (!__instance.m_nview || __instance.m_nview.m_zdo == null) return;
                
                // Chest items are handled like legs: every instance in the list gets its own copy
                // of the effect with its particle systems turned off.
                if (__instance.m_chestItemInstances != null && __instance.m_chestItemInstances.Count > 0)
                {
                    int index = __instance.m_nview.m_zdo.GetInt("TMGchestitem", 0);
                    if (index > 0)
                    {
                        foreach (var Chest in __instance.m_chestItemInstances)
                        {
                            GameObject effect = Instantiate(TransmogUI.GetEffect(index), Chest.transform);
                            var comp = effect.GetComponent<PSMeshRendererUpdater>();
                            foreach (var ch in effect.GetComponentsInChildren<ParticleSystem>())
                            {
                                ch.gameObject.SetActive(false);
                            }
                            comp.MeshObject = effect.transform.parent.gameObject;
                            comp.UpdateMeshEffect();
                        }
                    }
                }
            }
        }
    }
}
