/*
 * Redirects the game's Incinerator behaviour, but only on objects that carry a
 * SalvageStationMarker; every other incinerator runs unchanged. Using a station calls
 * RequestSalvage instead of the game's logic. The request RPC that follows is intercepted so the
 * owner can start the salvage. The two lever animation RPCs also drive the marker's lever, cog and
 * smoke.
 */
using HarmonyLib;
using UnityEngine;

namespace SalvageStation
{
    [HarmonyPatch(typeof(Incinerator), "OnIncinerate")]
    internal static class SalvageOnIncineratePatch
    {
        /// <summary>
        /// Returning false skips the original OnIncinerate, so __result carries the marker's answer
        /// back to the caller. That answer is true only when a salvage request was actually sent.
        /// </summary>
        private static bool Prefix(Incinerator __instance, Humanoid user, ref bool __result)
        {
            SalvageStationMarker marker = __instance != null ? __instance.GetComponent<SalvageStationMarker>() : null;
            if (marker == null)
            {
                // No marker means a plain incinerator, so the original method runs as usual.
                return true;
            }
            __result = marker.RequestSalvage(__instance, user);
            return false;
        }
    }

    // Reached once the request above arrives; only the owner runs the salvage.
    [HarmonyPatch(typeof(Incinerator), "RPC_RequestIncinerate")]
    internal static class SalvageRequestPatch
    {
        private static bool Prefix(Incinerator __instance)
        {
            SalvageStationMarker marker = __instance != null ? __instance.GetComponent<SalvageStationMarker>() : null;
            if (marker == null)
            {
                return true;
            }

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsOwner())
            {
                marker.StartSalvage(__instance);
            }
            // The original is skipped on every peer, owner or not, so the game's own handler never
            // runs for a station.
            return false;
        }
    }

    [HarmonyPatch(typeof(Incinerator), "RPC_AnimateLever")]
    internal static class SalvageLeverPullPatch
    {
        /// <summary>
        /// As a postfix this runs after the game's own animation handler, and the marker's lever
        /// swing, cog and smoke are added on top.
        /// </summary>
        private static void Postfix(Incinerator __instance)
        {
            SalvageStationMarker marker = __instance != null ? __instance.GetComponent<SalvageStationMarker>() : null;
            if (marker != null)
            {
                marker.PullLever();
            }
        }
    }

    [HarmonyPatch(typeof(Incinerator), "RPC_AnimateLeverReturn")]
    internal static class SalvageLeverReturnPatch
    {
        private static void Postfix(Incinerator __instance)
        {
            SalvageStationMarker marker = __instance != null ? __instance.GetComponent<SalvageStationMarker>() : null;
            if (marker != null)
            {
                marker.ReturnLever();
            }
        }
    }
}
