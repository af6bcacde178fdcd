/*
 * Stops a fixed list of other mods' methods from running by attaching a Harmony prefix that
 * returns false. Start hooks assembly loading and then scans the assemblies already loaded, so a
 * target gets patched whether its mod loads before or after this one. For every assembly, Silence
 * looks up each Target by full type name and declared method name, patches it and logs the
 * outcome. A failure on one target is logged and does not stop the others.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace NoPopUpsInMyValheim.PrefixOnly
{
    /// <summary>
    /// Names one method to suppress; Description is used only in log messages.
    /// </summary>
    internal sealed class Target
    {
        public readonly string TypeName;
        public readonly string MethodName;
        public readonly string Description;

        public Target(string typeName, string methodName, string description)
        {
            TypeName = typeName;
            MethodName = methodName;
            Description = description;
        }
    }

    internal static class Silencer
    {
        /// <summary>
        /// Types are matched by exact full name within each assembly, so most entries match nothing
        /// in most assemblies and are skipped without a log line.
        /// </summary>
        private static readonly Target[] Targets =
        {
            new Target(
                "Vapok.Common.Managers.Telemetry.TelemetryManager",
                "SendEventsAsync",
                "telemetry and error reports"),

            new Target(
                "Vapok.Common.Managers.Splash.ModSplashManager",
                "CheckAndQueueStartupSplashes",
                "startup splash screen"),

            new Target(
                "EpicLoot.WelcomeMessage_FejdStartup_Start_Patch",
                "ShowWelcomeMessage",
                "welcome message"),

            new Target(
                "EpicLoot.ConfigUpdatePrompt_FejdStartup_Start_Patch",
                "ShowConfigMessage",
                "config update prompt"),

            new Target(
                "TrollTamerMod.TitleMessage",
                "FejdStartup_Start_TitleMessage",
                "title screen message"),

            new Target(
                "Artisan_Mastery.ConfigVersionManager",
                "TryShowPrompt",
                "config reset prompt"),

            new Target(
                "Hunter_Legacy.ConfigVersionManager",
                "TryShowPrompt",
                "config reset prompt"),

            new Target(
                "Magic_Supremacy.ConfigVersionManager",
                "TryShowPrompt",
                "config reset prompt"),
        };

        private static readonly Harmony HarmonyInstance = new Harmony(NoPopUpsInMyValheimPlugin.ModGUID);

        private static readonly HarmonyMethod SkipPrefix =
            new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Silencer), nameof(Skip)));

        public static void Start()
        {
            // Subscribing before the scan below means assemblies that load while the scan runs
            // still reach Silence.
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;

            // Anything that loaded before this plugin's Awake.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                Silence(assembly);
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Silence(args.LoadedAssembly);
        }

        private static void Silence(Assembly assembly)
        {
            // Dynamic assemblies are skipped before GetType is ever called on them.
            if (assembly.IsDynamic)
                return;

            foreach (var target in Targets)
            {
                try
                {
                    // Passing false makes a missing type return null instead of throwing.
                    var type = assembly.GetType(target.TypeName, false);
                    if (type == null)
                        continue;

                    // DeclaredMethod considers only methods declared on this type, not inherited
                    // ones. If the type exists but the method does not, a warning is logged rather
                    // than an error.
                    var method = AccessTools.DeclaredMethod(type, target.MethodName);
                    if (method == null)
                    {
                        NoPopUpsInMyValheimPlugin.Log.LogWarning(
                            $"{assembly.GetName().Name}: {target.TypeName}.{target.MethodName} not found, the {target.Description} may still be active");
                        continue;
                    }

                    HarmonyInstance.Patch(method, prefix: SkipPrefix);
                    NoPopUpsInMyValheimPlugin.Log.LogInfo(
                        $"✓ {assembly.GetName().Name}: {target.Description} disabled");
                }
                catch (Exception ex)
                {
                    // Any exception thrown while patching this target is logged here, and the loop
                    // continues with the next target.
                    NoPopUpsInMyValheimPlugin.Log.LogError(
                        $"{assembly.GetName().Name}: could not disable the {target.Description}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method body, so each patched
        /// method does nothing. A non-void method then returns its default value.
        /// </summary>
        private static bool Skip()
        {
            return false;
        }
    }
}
