// Test data: fake target mods with the type and method names of Plugin.cs's table. Each body
// writes a line, so a silenced method is seen by the line it no longer writes.
using System;
using BepInEx;

namespace Vapok.Common.Managers.Telemetry
{
    public static class TelemetryManager
    {
        public static void SendEventsAsync() => Console.WriteLine("telemetry sent");
    }
}

namespace Vapok.Common.Managers.Splash
{
    public static class ModSplashManager
    {
        // Returns a value, so it cannot be emptied.
        public static bool CheckAndQueueStartupSplashes()
        {
            Console.WriteLine("splash screen queued");
            return true;
        }
    }
}

namespace EpicLoot
{
    public static class WelcomeMessage_FejdStartup_Start_Patch
    {
        public static void ShowWelcomeMessage() => Console.WriteLine("welcome message shown");
    }
}

namespace Artisan_Mastery
{
    public static class ConfigVersionManager
    {
        public static bool TryShowPrompt()
        {
            Console.WriteLine("config reset prompt shown");
            return true;
        }
    }
}

namespace TrollTamerMod
{
    // There without its method, as after a rename.
    public static class TitleMessage
    {
    }
}

namespace CaptainSkillTree
{
    public static class DifficultyManager
    {
        public static void ApplyFallbackDefault() => Console.WriteLine("fallback difficulty applied");
    }

    // A plugin of its own, which meets every target at its start, as the game's title screen would.
    [BepInPlugin("test.CaptainSkillTree", "TestMods", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static class FejdStartup_DifficultyPatch
        {
            public static void ShowDifficultyUI() => Console.WriteLine("difficulty window shown");
        }

        public void Awake()
        {
            Vapok.Common.Managers.Telemetry.TelemetryManager.SendEventsAsync();
            Console.WriteLine("splash screens queued: " + Vapok.Common.Managers.Splash.ModSplashManager.CheckAndQueueStartupSplashes());
            EpicLoot.WelcomeMessage_FejdStartup_Start_Patch.ShowWelcomeMessage();
            Console.WriteLine("config reset prompt answered: " + Artisan_Mastery.ConfigVersionManager.TryShowPrompt());
            FejdStartup_DifficultyPatch.ShowDifficultyUI();
        }
    }
}
