/*
 * Loads the mod: binds the settings, hooks each setting's change event to the far forest or to a
 * re-apply of the game's tree distance, and patches the game's SetTreeDistance with a postfix.
 * Each frame, Update runs due Later cleanups and then the forest's update, and LateUpdate runs the
 * forest's late step. On destroy it tears the forest down and flushes every pending cleanup. The
 * distance override works through a reflected private profile field. When that field or the patch
 * is unavailable, only the override is lost.
 */
namespace TreeDistance;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Assets.Scripts.Environment.Vegetation;
using HarmonyLib;
using UnityEngine;

// Plugin entry point: the settings, the far forest's update loop and the optional
// override of the game's own tree distance.
[BepInPlugin(Guid, "Tree Distance", "0.1.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id for the patch.
    /// </summary>
    public const string Guid = "jalteria.sp2.treedistance";
    public const string GravyMenuTab = "Tree Distance";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> FarDistanceKm;
    internal static ConfigEntry<float> FarDensity;
    internal static ConfigEntry<float> Brightness;
    internal static ConfigEntry<float> HandOffKm;
    internal static ConfigEntry<float> RealTreeDistanceKm;
    internal static ConfigEntry<int> SimpleTreeCap;
    internal static ConfigEntry<float> UploadBudgetMb;
    internal static ConfigEntry<bool> DetailedLog;

    /// <summary>
    /// Set in Awake; lets the static postfix, the re-apply and the menu hooks reach the forest.
    /// </summary>
    private static Plugin _instance;
    /// <summary>
    /// Keys already warned about; WarnOnce logs a key only the first time it is seen.
    /// </summary>
    private static readonly HashSet<string> Logged = new HashSet<string>();

    private FarForest _forest;

    // The game keeps the profile of the tree settings in effect in a private field. Its
    // name and type are checked before use, and a missing field only turns off the Game
    // Tree Distance override. The lookup is made once, on first use.
    private static AccessTools.FieldRef<GpuiTreeConfigurationScript, GPUInstancerPro.GPUIProfile> _activeProfile;
    /// <summary>
    /// Set even when the lookup fails, so a missing field is looked up once and warned about once.
    /// </summary>
    private static bool _activeProfileLookedUp;

    private static GPUInstancerPro.GPUIProfile ActiveProfile(GpuiTreeConfigurationScript trees)
    {
        if (!_activeProfileLookedUp)
        {
            // Set before the try so a lookup that throws isn't retried on the next call.
            _activeProfileLookedUp = true;
            try
            {
                var field = AccessTools.Field(typeof(GpuiTreeConfigurationScript), "_activeProfile");
                // With no such field, field is null, the comparison fails and the accessor stays
                // null.
                if (field?.FieldType == typeof(GPUInstancerPro.GPUIProfile))
                {
                    _activeProfile = AccessTools.FieldRefAccess<GpuiTreeConfigurationScript, GPUInstancerPro.GPUIProfile>("_activeProfile");
                }
            }
            catch (Exception)
            {
                _activeProfile = null;
            }

            if (_activeProfile == null)
            {
                Log.LogWarning("GpuiTreeConfigurationScript._activeProfile not found in this version of SP2: the Game Tree Distance override is off. The far forest still works.");
            }
        }

        // Null means the override can't be applied; both callers treat that as skip.
        return _activeProfile != null && trees != null ? _activeProfile(trees) : null;
    }

    private void Awake()
    {
        _instance = this;
        // Assigned before anything else, because WarnOnce, Detail and ActiveProfile all log
        // through it.
        Log = Logger;
        Enabled = Config.Bind("Far Forest", "Enabled", true,
            new ConfigDescription("Draw distant trees beyond the game's tree view distance.",
                null, "gravy:label=Far Forest"));
        FarDistanceKm = Config.Bind("Far Forest", "FarDistanceKm", 12f,
            new ConfigDescription(
                "How far away trees are still drawn (km). The game's own trees stop at its Tree View Distance setting (2.5 km by default, 10 km at most); from there to here the trees are drawn as their far impostors.",
                new AcceptableValueRange<float>(3f, 30f),
                "gravy:label=Far Distance", "gravy:unit= km", "gravy:step=0.5"));
        FarDensity = Config.Bind("Far Forest", "FarDensity", 0.35f,
            new ConfigDescription(
                "Share of the trees still drawn at the far distance. Forests thin out evenly from full density at the hand-off to this at the far distance, which keeps far forests cheap (100% = no thinning).",
                new AcceptableValueRange<float>(0.05f, 1f),
                "gravy:label=Density At Far Distance", "gravy:percent", "gravy:step=0.05"));
        Brightness = Config.Bind("Far Forest", "Brightness", 1f,
            new ConfigDescription(
                "Brightness of the distant trees (100% = as the game draws them). Changing it makes a dimmed or brightened copy of each tree's impostor picture (about 6 MB per tree type).",
                new AcceptableValueRange<float>(0.5f, 1.5f),
                "gravy:label=Brightness", "gravy:percent", "gravy:step=0.05"));
        // 0 means automatic; a positive value is meant to start the far trees earlier.
        HandOffKm = Config.Bind("Hand-Off", "HandOffKm", 0f,
            new ConfigDescription(
                "Where the distant trees take over (km). 0 = automatic: where the game stops drawing its trees (its Tree View Distance, or nearer if a tree type is hidden earlier because it's too small on screen). A value nearer than that starts the distant trees earlier; they overlap the game's own far trees there, which hides any gap. It can't be further than the automatic distance (that would leave a gap).",
                new AcceptableValueRange<float>(0f, 10f),
                "gravy:label=Hand-Off Distance (0 = auto)", "gravy:unit= km", "gravy:step=0.1"));
        // 0 leaves the game's own distance alone: SetTreeDistancePostfix returns early when the
        // value is 0 or less.
        RealTreeDistanceKm = Config.Bind("Hand-Off", "RealTreeDistanceKm", 0f,
            new ConfigDescription(
                "Overrides the game's Tree View Distance for its own trees (km); 0 = use the game's setting. Above 10 km goes past the game's own limit. Tree shadows are not affected. Lowering it below the game setting moves the hand-off nearer (the distant trees are cheaper than the game's).",
                new AcceptableValueRange<float>(0f, 20f),
                "gravy:label=Game Tree Distance (0 = game setting)", "gravy:unit= km", "gravy:step=0.5"));
        // At 0, SimpleRenderer draws no fallback trees at all.
        SimpleTreeCap = Config.Bind("Advanced", "SimpleTreeCap", 15000,
            new ConfigDescription(
                "Most distant trees drawn by the simple fallback renderer, used for tree types that have no far impostor (some modded islands' trees). These cost a little CPU per frame, unlike the impostors.",
                new AcceptableValueRange<int>(0, 50000),
                "gravy:label=Max Simple Far Trees", "gravy:step=1000"));
        UploadBudgetMb = Config.Bind("Advanced", "UploadBudgetMb", 4f,
            new ConfigDescription(
                "How much tree data (MB) is sent to the graphics card per frame while a terrain's distant trees are being set up. Lower = smoother while islands load, but they take longer to appear.",
                new AcceptableValueRange<float>(1f, 32f),
                "gravy:label=Upload Per Frame", "gravy:unit= MB", "gravy:step=1"));
        // Needs no change handler, because Detail reads its Value on every call.
        DetailedLog = Config.Bind("Advanced", "DetailedLog", false,
            new ConfigDescription("Log every terrain build and upload in detail.", null,
                "gravy:label=Detailed Log"));

        // Created before the handlers below, which call into it.
        _forest = new FarForest();
        // Toggling the mod also re-applies the game's distance: the postfix skips the override
        // when disabled, so re-applying restores the game's setting.
        Enabled.SettingChanged += (_, _) =>
        {
            _forest.OnEnabledChanged();
            ReapplyRealTreeDistance();
        };
        RealTreeDistanceKm.SettingChanged += (_, _) => ReapplyRealTreeDistance();
        FarDistanceKm.SettingChanged += (_, _) => _forest.OnSettingsChanged();
        FarDensity.SettingChanged += (_, _) => _forest.OnSettingsChanged();
        HandOffKm.SettingChanged += (_, _) => _forest.OnSettingsChanged();
        Brightness.SettingChanged += (_, _) => _forest.OnBrightnessChanged();
        SimpleTreeCap.SettingChanged += (_, _) => _forest.OnSettingsChanged();

        try
        {
            // Any failure here costs only the override; the far forest still runs.
            var harmony = new Harmony(Guid);
            // SetTreeDistance applies the game's Tree View Distance; the override reapplies
            // on top of it.
            var setDistance = AccessTools.Method(typeof(GpuiTreeConfigurationScript), nameof(GpuiTreeConfigurationScript.SetTreeDistance));
            if (setDistance != null)
            {
                // The postfix runs after every call, including the ones ReapplyRealTreeDistance
                // makes.
                harmony.Patch(setDistance,
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(SetTreeDistancePostfix)));
            }
            else
            {
                Log.LogWarning("GpuiTreeConfigurationScript.SetTreeDistance not found: the Game Tree Distance override won't work.");
            }
        }
        catch (Exception e)
        {
            Log.LogWarning($"Couldn't patch the game's tree distance ({e.Message}); the Game Tree Distance override won't work.");
        }

        Log.LogInfo("Tree Distance loaded.");
    }

    private void Update()
    {
        try
        {
            // Both calls share one try, so an exception from Tick skips the forest update for that
            // frame.
            Later.Tick();
            _forest.Update();
        }
        catch (Exception e)
        {
            // Keyed once, so only the first failure is logged; later ones are silent.
            WarnOnce("update", $"Update failed: {e}");
        }
    }

    private void LateUpdate()
    {
        try
        {
            _forest.LateUpdate();
        }
        catch (Exception e)
        {
            WarnOnce("lateupdate", $"LateUpdate failed: {e}");
        }
    }

    private void OnDestroy()
    {
        try
        {
            // TearDown runs first, so anything it queues in Later is flushed right away by
            // Tick(true) instead of waiting for frames.
            _forest?.TearDown("plugin destroyed");
            Later.Tick(true);
        }
        catch (Exception)
        {
        }
    }

    internal static void WarnOnce(string key, string message)
    {
        // HashSet.Add returns false for a key already present, which suppresses the repeat.
        if (Logged.Add(key))
        {
            Log.LogWarning(message);
        }
    }

    internal static void Detail(string message)
    {
        if (DetailedLog.Value)
        {
            Log.LogInfo(message);
        }
    }

    // Harmony patch: after the game applies a tree distance, re-apply the override so the
    // mod owns the real tree distance.
    private static void SetTreeDistancePostfix(GpuiTreeConfigurationScript __instance)
    {
        try
        {
            float km = RealTreeDistanceKm.Value;
            // The override applies only while the mod is enabled and the value is positive.
            if (!Enabled.Value || km <= 0f)
            {
                return;
            }

            // The game draws its trees with the profile it keeps internally; the override
            // replaces the profile's maximum distance and pushes it to its buffer.
            var profile = ActiveProfile(__instance);
            if (profile == null)
            {
                return;
            }

            // Keeps the profile's minimum distance and replaces the maximum, in metres: 12 km
            // becomes 12000.
            profile.minMaxDistance = new Vector2(profile.minMaxDistance.x, km * 1000f);
            profile.SetParameterBufferData();
        }
        catch (Exception e)
        {
            WarnOnce("realdistance", "Couldn't override the game's tree distance: " + e.Message);
        }
    }

    // (Re-)apply the game's Tree View Distance now: the value with the override on top,
    // or the game's own setting when the override is off.
    private static void ReapplyRealTreeDistance()
    {
        try
        {
            // Any missing link in the chain gives null and nothing is re-applied.
            var setting = Assets.Scripts.Game.Instance?.Settings?.Quality?.Environment?.TreeDistance;
            if (setting == null)
            {
                return;
            }

            // Every loaded tree configuration is re-applied, in no particular order.
            foreach (var trees in FindObjectsByType<GpuiTreeConfigurationScript>(FindObjectsSortMode.None))
            {
                if (trees != null && ActiveProfile(trees) != null)
                {
                    // Calling the game's SetTreeDistance fires the postfix, which puts the
                    // override back on top of the game's value.
                    trees.SetTreeDistance(setting.Value);
                }
            }

            // The forest is told after the distances change, since its automatic hand-off follows
            // where the game stops drawing its trees.
            _instance?._forest?.OnSettingsChanged();

            float km = RealTreeDistanceKm.Value;
            // setting.Value is in metres; dividing by 1000 prints kilometres, so 2500 prints as
            // 2.5 km.
            Log.LogInfo(km > 0f && Enabled.Value
                ? $"Game trees drawn to {km:0.#} km (override; game setting {setting.Value / 1000f:0.#} km)."
                : $"Game trees drawn to the game's setting ({setting.Value / 1000f:0.#} km).");
        }
        catch (Exception e)
        {
            Log.LogWarning("Couldn't re-apply the game's tree distance: " + e.Message);
        }
    }

    // Main menu hooks (reflected from Gravy's optional side).
    public static Func<IEnumerable<(string Key, string Value)>> GravyMenuStatus
    {
        // Returns a delegate, so the rows are read fresh on each call; with no plugin or forest it
        // yields nothing.
        get { return () => _instance?._forest?.StatusRows() ?? Enumerable.Empty<(string, string)>(); }
    }

    /// <summary>
    /// Each action resolves _instance when it runs, not when the list is built.
    /// </summary>
    public static IEnumerable<(string Label, Action Run)> GravyMenuActions
    {
        get
        {
            yield return ("Rebuild Far Forest", () => _instance?._forest?.Rebuild());
            yield return ("Write Report To Log", () => _instance?._forest?.WriteReport());
        }
    }
}
