/*
 * Adds a "DynamicRagdoll" page to BoneMenu's root page the first time EnsureBuilt finds BoneMenu
 * ready, and can be called repeatedly. The page holds an Euphoria toggle and a version label. The
 * toggle writes the mod's Enabled preference, copies the value into RagdollApi's entries when they
 * exist, then saves preferences.
 */
using System;
using BoneLib.BoneMenu;
using MelonLoader;
using RagdollOnHit;

namespace EuphoriaLite;

/// <summary>
/// BoneMenu integration: a single root "DynamicRagdoll" page exposing Euphoria + version.
/// Strictly defensive — never throws into the mod lifecycle.
/// </summary>
internal static class MenuPage
{
    /// <summary>
    /// Set once the page is built or already found, so later calls return at once; it stays false
    /// when root is null or building throws, so a later call retries.
    /// </summary>
    private static bool _built;
    private const string PackVersion = "1.2.2";

    internal static void EnsureBuilt()
    {
        if (_built) return;
        try
        {
            var root = Page.Root;
            if (root == null) return; // BoneMenu not up yet — retry on a later call.

            // An existing page with this name counts as built, which avoids adding a duplicate.
            if (root.TryGetChildPage("DynamicRagdoll", out _))
            {
                _built = true; // already there — nothing to do.
                return;
            }
            Build(root);
            _built = true;
        }
        catch (Exception e) { MelonLogger.Warning("[EuphoriaLite] BoneMenu unavailable: " + e.Message); }
    }

    private static void Build(Page root)
    {
        var page = root.CreatePage("DynamicRagdoll", new UnityEngine.Color(0.75f, 0.35f, 1f), 0, true);

        try
        {
            page.CreateBool("Euphoria", UnityEngine.Color.white,
                EuphoriaLiteMod.Enabled.Value,
                v =>
                {
                    try
                    {
                        EuphoriaLiteMod.Enabled.Value = v;
                        // Each copy has its own try, so one failing still lets the other copy and
                        // the save run.
                        try
                        {
                            if (RagdollApi.EnabledEntry != null) RagdollApi.EnabledEntry.Value = v;
                        }
                        catch { /* ignore */ }
                        try
                        {
                            if (RagdollApi.EnvEnabledEntry != null) RagdollApi.EnvEnabledEntry.Value = v;
                        }
                        catch { /* ignore */ }
                        MelonPreferences.Save();
                    }
                    catch { /* ignore */ }
                });
        }
        catch (Exception e) { MelonLogger.Warning("[EuphoriaLite] menu item 'Euphoria' skipped: " + e.Message); }

        // The empty action means this item only shows the version text.
        try { page.CreateFunction("Version " + PackVersion, UnityEngine.Color.grey, () => { }); }
        catch (Exception e) { MelonLogger.Warning("[EuphoriaLite] menu item 'Version' skipped: " + e.Message); }
    }
}
