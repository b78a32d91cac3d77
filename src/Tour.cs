/*
 * Runs a one-shot screenshot session that a flag file in the user data folder arms. Init consumes
 * the flag, and OnScene then either loads the last played save from a non-Main scene or starts
 * Shoot on Main. Shoot waits for the game to load, opens the phone, forces the optional app
 * toggles on and steps through each TweaksApp's pages and recipe views, saving numbered PNGs. It
 * then captures the HUD, restores the toggles and quits. The three flags stop each coroutine from
 * starting twice.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Application = UnityEngine.Application;

namespace ScheduleTweaks;

// Screenshot tour driven from a flag file; used to verify the look.
internal static class Tour
{
    private static bool _armed, _loading, _running;

    private static string Flag => Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleTweaks.tour");
    private static string OutDir => Path.Combine(MelonEnvironment.UserDataDirectory, "ScheduleTweaksShots");

    internal static void Init()
    {
        if (!File.Exists(Flag)) return;
        // Deleting the flag limits the tour to this launch, and a later launch needs the file
        // recreated.
        File.Delete(Flag);
        _armed = true;
        Directory.CreateDirectory(OutDir);
        Mod.Instance.LoggerInstance.Msg("Tour: armed.");
    }

    internal static void OnScene(string scene)
    {
        if (!_armed) return;
        Mod.Instance.LoggerInstance.Msg("Tour: scene " + scene);
        if (scene == "Main")
        {
            // _running is never cleared, so re-entering Main in the same session does not start a
            // second pass.
            if (!_running) { _running = true; MelonCoroutines.Start(Shoot()); }
        }
        else if (!_loading)
        {
            _loading = true;
            MelonCoroutines.Start(LoadSave());
        }
    }

    private static System.Collections.IEnumerator LoadSave()
    {
        // Fixed real-time delay before loading; WaitForSecondsRealtime ignores the game's time
        // scale.
        yield return new WaitForSecondsRealtime(8f);
        var save = LoadManager.LastPlayedGame;
        if (save == null) { Mod.Warn("Tour: no save to load"); yield break; }
        Mod.Instance.LoggerInstance.Msg("Tour: loading " + save.SavePath);
        Singleton<LoadManager>.Instance.StartGame(save, false, true);
    }

    private static void Capture(string name)
    {
        var path = Path.Combine(OutDir, name);
        ScreenCapture.CaptureScreenshot(path);
        Mod.Instance.LoggerInstance.Msg("Tour: " + path);
    }

    private static System.Collections.IEnumerator Shoot()
    {
        // Polls once a second until a LoadManager exists and reports the game loaded, then waits
        // 12 more seconds.
        while (!Singleton<LoadManager>.InstanceExists || !Singleton<LoadManager>.Instance.IsGameLoaded)
            yield return new WaitForSecondsRealtime(1f);
        yield return new WaitForSecondsRealtime(12f);
        var menu = Singleton<GameplayMenu>.Instance;
        menu.SetScreen(GameplayMenu.EGameplayScreen.Phone);
        menu.Open();
        yield return new WaitForSecondsRealtime(2.5f);

        // Show every app for the tour regardless of toggles, restore afterwards.
        var optional = new[] { Mod.RemoteDealerCustomers, Mod.QuickActions, Mod.RemoteDealers, Mod.RemoteLaunder, Mod.RemoteDeals };
        // Snapshot of the toggle values, restored index for index once the tour is done.
        var before = optional.Select(e => e.Value).ToArray();
        foreach (var e in optional) e.Value = true;
        int shot = 0;
        // ToArray fixes the list of apps before the loop starts.
        foreach (var app in TweaksApp.Instances.ToArray())
        {
            app.OpenApp();
            yield return new WaitForSecondsRealtime(1.5f);
            for (int p = 0; p < app.PageCount; p++)
            {
                var page = app.ShowPage(p);
                yield return new WaitForSecondsRealtime(1.5f);
                // One counter numbers all captures with two digits, so shot 3 of app "My App" on
                // page "Main" becomes "03-My_App-Main.png".
                Capture($"{++shot:00}-{app.Title}-{page}.png"
                    .Replace(' ', '_'));
                yield return new WaitForSecondsRealtime(1f);
            }
            if (app.TourHasRecipes)
            {
                // Mix Finder: whole catalogue, then a search.
                app.TourRecipes(1);
                // Waits at least 2 half-second ticks, then keeps waiting while a search runs, up
                // to 60 ticks (30 seconds).
                for (int i = 0; i < 60 && (app.TourSearching || i < 2); i++)
                    yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForSecondsRealtime(1f);
                Capture($"{++shot:00}-{app.Title}-Mix_finder.png");
                yield return new WaitForSecondsRealtime(1f);
                // Scroll down to see the product cards under the ingredient list.
                app.TourScrollToResults();
                yield return new WaitForSecondsRealtime(1f);
                Capture($"{++shot:00}-{app.Title}-Mix_finder_results.png");
                yield return new WaitForSecondsRealtime(1f);
                // Mix Builder.
                app.TourRecipes(2);
                yield return new WaitForSecondsRealtime(1.5f);
                Capture($"{++shot:00}-{app.Title}-Mix_builder.png");
                yield return new WaitForSecondsRealtime(1f);
            }
            app.CloseApp();
            yield return new WaitForSecondsRealtime(1f);
        }
        menu.Close();
        yield return new WaitForSecondsRealtime(3f);
        Capture($"{++shot:00}-HUD.png");
        yield return new WaitForSecondsRealtime(1f);
        for (int i = 0; i < optional.Length; i++) optional[i].Value = before[i];
        Mod.Instance.LoggerInstance.Msg("Tour: done, quitting.");
        yield return new WaitForSecondsRealtime(2f);
        Application.Quit();
    }
}
