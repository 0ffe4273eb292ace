using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

namespace Rrambaduli
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class RrPlugin : BaseUnityPlugin
    {
        public const string Guid = "rrambaduli.twinheads";
        public const string Name = "Rrambaduli";
        public const string Version = "1.1.0";

        internal static ManualLogSource Log;
        internal static AssetBundle Bundle;

        // Configuration
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> Health;
        internal static ConfigEntry<int> BiteDamage;
        internal static ConfigEntry<float> BiteRange;
        internal static ConfigEntry<int> LaserDamage;
        internal static ConfigEntry<float> LaserRangeMin;
        internal static ConfigEntry<float> LaserRangeMax;
        internal static ConfigEntry<float> LaserCooldown;
        internal static ConfigEntry<float> LaserDuration;
        internal static ConfigEntry<float> LaserTurnRate;
        internal static ConfigEntry<float> WalkSpeed;
        internal static ConfigEntry<float> ChaseSpeed;
        internal static ConfigEntry<float> VisionDistance;
        internal static ConfigEntry<float> HearingMultiplier;
        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> DebugOnlyRr;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Add Rrambaduli to the tier 3 enemy pool.");
            Health = Config.Bind("Combat", "Health", 450, new ConfigDescription("Rrambaduli's health (the Trudge has 500).", new AcceptableValueRange<int>(10, 5000)));
            BiteDamage = Config.Bind("Combat", "BiteDamage", 100, new ConfigDescription("Damage of each neck bite.", new AcceptableValueRange<int>(0, 200)));
            BiteRange = Config.Bind("Combat", "BiteRange", 2.6f, "Distance (m) at which a head shoots out to bite.");
            LaserDamage = Config.Bind("Laser", "Damage", 30, new ConfigDescription("Damage of the laser eyes (once per attack).", new AcceptableValueRange<int>(0, 200)));
            LaserRangeMin = Config.Bind("Laser", "RangeMin", 3f, "Closest distance (m) he prefers the laser from (closer players usually get bitten).");
            LaserRangeMax = Config.Bind("Laser", "RangeMax", 15f, "Furthest distance (m) he fires the laser from.");
            LaserCooldown = Config.Bind("Laser", "Cooldown", 6f, "Seconds between laser attacks.");
            LaserDuration = Config.Bind("Laser", "Duration", 1.4f, "How long the beams fire (s).");
            LaserTurnRate = Config.Bind("Laser", "TurnRate", 55f, "How fast the beams can follow a moving player (degrees per second). Lower = easier to dodge.");
            WalkSpeed = Config.Bind("Movement", "WalkSpeed", 1.4f, "Roaming speed.");
            ChaseSpeed = Config.Bind("Movement", "ChaseSpeed", 3.2f, "Speed while chasing (Bogrot: 2.9).");
            VisionDistance = Config.Bind("Senses", "VisionDistance", 14f, "How far he can see (vanilla enemies: 10).");
            HearingMultiplier = Config.Bind("Senses", "HearingMultiplier", 1.5f, "Multiplier for the distance at which noises make him investigate (vanilla: 1).");
            VoiceVolume = Config.Bind("Audio", "VoiceVolume", 0.9f, new ConfigDescription("Volume of the two heads' voices.", new AcceptableValueRange<float>(0f, 1f)));
            DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Log state changes.");
            DebugOnlyRr = Config.Bind("Debug", "OnlyRrambaduliSpawns", false, "TESTING ONLY: replace every enemy in every tier with Rrambaduli.");

            // Reset the bite settings to their current defaults once.
            // Internal/ConfigVersion gates this so people can set bite values
            // back afterwards.
            var configVersion = Config.Bind("Internal", "ConfigVersion", 0,
                "Used to apply updated defaults once. Do not edit.");
            if (configVersion.Value < 2)
            {
                ResetToDefault(BiteDamage);
                ResetToDefault(BiteRange);
                configVersion.Value = 2;
                Config.Save();
            }

            var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "rrambaduli");
            Bundle = AssetBundle.LoadFromFile(path);
            if (!Bundle)
            {
                Log.LogError($"Could not load asset bundle at {path} - Rrambaduli will not spawn.");
                return;
            }

            new Harmony(Guid).PatchAll(typeof(RrPlugin).Assembly);
            Log.LogInfo($"Rrambaduli {Version} loaded. Kafshata e parë është e imja!");
        }

        private static void ResetToDefault<T>(ConfigEntry<T> entry)
        {
            entry.Value = (T)entry.DefaultValue;
        }

        internal static void Debug(string msg)
        {
            if (DebugLogging.Value) Log.LogInfo(msg);
        }
    }

    /// <summary>
    /// Build & register the enemy once, on the first director wake.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "Awake")]
    internal static class EnemyDirectorAwakePatch
    {
        [HarmonyPrefix]
        private static void Prefix(EnemyDirector __instance) => RrFactory.TryRegister(__instance);
    }

    /// <summary>Optional testing mode: swap every pool for a pure Rrambaduli pool.</summary>
    [HarmonyPatch(typeof(EnemyDirector), "Start")]
    internal static class EnemyDirectorStartPatch
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(EnemyDirector __instance)
        {
            if (!RrPlugin.DebugOnlyRr.Value || !RrFactory.Setup) return;
            __instance.enemiesDifficulty1 = new() { RrFactory.Setup };
            __instance.enemiesDifficulty2 = new() { RrFactory.Setup };
            __instance.enemiesDifficulty3 = new() { RrFactory.Setup };
            RrPlugin.Log.LogWarning("OnlyRrambaduliSpawns is ON: every enemy will be Rrambaduli.");
        }
    }
}
