/*
 * Forwards game events to Plugin: a version hint on the connection error screen, the connection,
 * join and shutdown hooks, the local spawn, skill-raise gating and the /professions console
 * command. Every hook except ZNet_OnDestroy catches exceptions, so the game's own method still
 * runs when Plugin code throws.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CyveNix
{
    [HarmonyPatch]
    internal static class Patches
    {
        // When the server reported its mod version, the connection error text tells the
        // player which version the server runs and how to update.
        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
        [HarmonyPostfix]
        private static void FejdStartup_ShowConnectError(FejdStartup __instance)
        {
            try
            {
                // Without a reported server version, the game's error text is left as it is.
                if (Plugin.s_serverVersion == null || __instance == null || __instance.m_connectionFailedError == null) return;
                __instance.m_connectionFailedError.text += "\n\n<color=orange>CyveNix: the server runs " + Plugin.s_serverVersion + ", you have " + Plugin.Version + ". Update the mod (Gale sync / Thunderstore) and try again.</color>";
            }
            catch (Exception e) { Plugin.Warn("connect error text: " + e.Message); }
        }

        // ----------------------------------------------------------------- multiplayer

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void ZNet_OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            try { Plugin.OnNewConnection(__instance, peer); }
            catch (Exception e) { Plugin.Warn("connection hook failed: " + e.Message); }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool ZNet_RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            // Returning false skips the game's RPC_PeerInfo, and High priority places this ahead
            // of normal-priority prefixes. An exception lets the peer in rather than refusing it.
            try { return Plugin.Server_AllowPeerInfo(__instance, rpc); }
            catch (Exception e) { Plugin.Warn("join check failed, player let in: " + e.Message); return true; }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void ZNet_OnDestroy()
        {
            // Called without exception handling, unlike the other hooks.
            Plugin.OnZNetGone();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void Player_OnSpawned(Player __instance)
        {
            try { Plugin.OnLocalSpawned(__instance); }
            catch (Exception e) { Plugin.Warn("spawn hook failed: " + e.Message); }
        }

        // ------------------------------------------------------------- skill gating

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        [HarmonyPrefix]
        private static bool Skills_RaiseSkill_Pre(Skills __instance, Skills.SkillType skillType)
        {
            // A false result cancels the game's RaiseSkill, but the postfix below still runs. An
            // exception allows the raise.
            try { return Plugin.AllowRaise(__instance, skillType); }
            catch { return true; }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        [HarmonyPostfix]
        private static void Skills_RaiseSkill_Post(Skills __instance, Skills.SkillType skillType)
        {
            // AfterRaise runs whether or not the raise took place.
            try { Plugin.AfterRaise(__instance, skillType); }
            catch { }
        }

        // ---------------------------------------------------- terminal commands

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Terminal_InitTerminal()
        {
            // RegisterCommand is called each time the terminal initialises.
            try { Plugin.RegisterCommand(); }
            catch (Exception e) { Plugin.Warn("could not add /professions: " + e.Message); }
        }
    }
}
