/*
 * Once the preloader finishes, every assembly already loaded or loaded later is checked against a
 * fixed table of type and method names. A found target is silenced in one of two ways: a void
 * method listed for emptying has its IL replaced by a bare return through a MonoMod ILHook, and
 * every other target gets a Harmony prefix that returns false. A locked set makes sure each
 * assembly is handled once, even when both the startup scan and the load event see it. Each
 * target's failure is logged and does not stop the others.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Cecil = Mono.Cecil;
using CilOps = Mono.Cecil.Cil.OpCodes;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace NoPopUpsInMyValheim;

// A preloader patcher that silences the pop-ups, prompts, splash screens and telemetry of other
// mods as their assemblies load. It does not reference those mods; each target is looked up by
// name, and a missing one is skipped.
public static class Patcher
{
    internal const string ModName = "NoPopUpsInMyValheim";
    internal const string ModGUID = "MibeTor.NoPopUpsInMyValheim";
    internal static readonly ManualLogSource Log = Logger.CreateLogSource(ModName);

    // This patcher rewrites no assembly.
    public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

    /// <summary>
    /// Left empty: with no target DLLs there is nothing to rewrite here, and all the work happens
    /// through runtime hooks instead.
    /// </summary>
    public static void Patch(Cecil.AssemblyDefinition assembly) { }

    /// <summary>
    /// Runs after preloader patching, so the silencer starts watching only once other mods begin
    /// loading.
    /// </summary>
    public static void Finish() => Silencer.Start();
}

/// <summary>
/// One table entry: a type's full name (nested types use '+'), a declared method on it, a label for
/// log messages, how to silence it, and the prefix used only when the mechanism is HarmonyPrefix.
/// </summary>
internal sealed class Target
{
    public readonly string TypeName;
    public readonly string MethodName;
    public readonly string Description;
    public readonly Mechanism Mechanism;
    public readonly HarmonyMethod Prefix;

    public Target(string typeName, string methodName, string description,
        Mechanism mechanism, HarmonyMethod prefix = null)
    {
        TypeName = typeName;
        MethodName = methodName;
        Description = description;
        Mechanism = mechanism;
        Prefix = prefix;
    }
}

// How a mod gets silenced.
internal enum Mechanism
{
    HarmonyPrefix, // a prefix that skips the original
    EmptyBody, // the method's body is replaced by a bare return
}

internal static class Silencer
{
    static readonly Harmony HarmonyInstance =
        new(Patcher.ModGUID);

    /// <summary>
    /// Built once from Skip and shared by every target that only needs the original skipped.
    /// </summary>
    static readonly HarmonyMethod SkipPrefix =
        new(AccessTools.DeclaredMethod(typeof(Silencer), nameof(Skip)));

    static readonly HarmonyMethod SkipDifficultyWindowPrefix =
        new(AccessTools.DeclaredMethod(typeof(Silencer), nameof(SkipDifficultyWindow)));

    // Each assembly is handled only once.
    static readonly HashSet<System.Reflection.Assembly> Silenced = new();

    // The hooks that had their bodies cleared, kept referenced so they stay alive.
    static readonly List<ILHook> Emptied = new();

    /// <summary>
    /// Every entry is tried against every assembly; in most assemblies the type is absent and the
    /// entry is passed over.
    /// </summary>
    static readonly Target[] Targets =
    {
        new("Vapok.Common.Managers.Telemetry.TelemetryManager", "SendEventsAsync",
            "telemetry and error reports", Mechanism.EmptyBody),
        new("Vapok.Common.Managers.Splash.ModSplashManager", "CheckAndQueueStartupSplashes",
            "startup splash screen", Mechanism.EmptyBody),
        new("Vapok.Common.Tools.DynamicPatches", "Patch",
            "patch remover", Mechanism.HarmonyPrefix, SkipPrefix),

        new("EpicLoot.WelcomeMessage_FejdStartup_Start_Patch", "ShowWelcomeMessage",
            "welcome message", Mechanism.HarmonyPrefix, SkipPrefix),
        new("EpicLoot.ConfigUpdatePrompt_FejdStartup_Start_Patch", "ShowConfigMessage",
            "config update prompt", Mechanism.HarmonyPrefix, SkipPrefix),
        new("TrollTamerMod.TitleMessage", "FejdStartup_Start_TitleMessage",
            "title screen message", Mechanism.HarmonyPrefix, SkipPrefix),

        new("Artisan_Mastery.ConfigVersionManager", "TryShowPrompt",
            "config reset prompt", Mechanism.HarmonyPrefix, SkipPrefix),
        new("Hunter_Legacy.ConfigVersionManager", "TryShowPrompt",
            "config reset prompt", Mechanism.HarmonyPrefix, SkipPrefix),
        new("Magic_Supremacy.ConfigVersionManager", "TryShowPrompt",
            "config reset prompt", Mechanism.HarmonyPrefix, SkipPrefix),

        new("CaptainSkillTree.Plugin+FejdStartup_DifficultyPatch", "ShowDifficultyUI",
            "difficulty selection window", Mechanism.HarmonyPrefix, SkipDifficultyWindowPrefix),
    };

    public static void Start()
    {
        // Subscribing before the scan means an assembly loaded during the scan is still caught;
        // one seen by both paths is deduplicated in Silence.
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Silence(assembly);
        }
    }

    static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args) => Silence(args.LoadedAssembly);

    static void Silence(System.Reflection.Assembly assembly)
    {
        // Dynamic assemblies are skipped.
        if (assembly.IsDynamic)
        {
            return;
        }

        // The load event can fire on any thread that loads an assembly, so the shared set is
        // locked.
        lock (Silenced)
        {
            if (!Silenced.Add(assembly))
            {
                return;
            }
        }

        foreach (Target target in Targets)
        {
            try
            {
                // This overload returns null for an unknown name instead of throwing.
                Type type = assembly.GetType(target.TypeName);
                if (type == null)
                {
                    continue;
                }

                // Declared only, so an inherited method is not matched.
                System.Reflection.MethodInfo method = AccessTools.DeclaredMethod(type, target.MethodName);
                if (method == null)
                {
                    // The type exists but the method does not, for example after the other mod
                    // renamed it, so the user is warned that the feature may still show.
                    Patcher.Log.LogWarning(assembly.GetName().Name + ": " + target.TypeName + "." +
                        target.MethodName + " not found, the " + target.Description + " may still be active");
                    continue;
                }

                switch (target.Mechanism)
                {
                    case Mechanism.EmptyBody: EmptyBody(method); break;
                    // Covers HarmonyPrefix, using the entry's own prefix.
                    default: HarmonyInstance.Patch(method, prefix: target.Prefix); break;
                }

                Patcher.Log.LogInfo("✓ " + assembly.GetName().Name + ": " + target.Description + " disabled");
            }
            catch (Exception ex)
            {
                // Catching per target keeps one failed patch from stopping the remaining targets
                // or escaping into the load event.
                Patcher.Log.LogError(assembly.GetName().Name + ": could not disable the " +
                    target.Description + ": " + ex.Message);
            }
        }
    }

    static void EmptyBody(System.Reflection.MethodInfo method)
    {
        if (method.ReturnType != typeof(void))
        {
            // A method with a return value cannot simply be emptied.
            throw new NotSupportedException(method.Name + " returns " + method.ReturnType.Name +
                ", only a void method can be emptied");
        }

        lock (Emptied)
        {
            // Creating the ILHook applies it at once; the list keeps it referenced.
            Emptied.Add(new ILHook(method, Clear));
        }
    }

    static void Clear(ILContext il)
    {
        // Handlers and locals are cleared too, since handlers pointing at removed instructions
        // would leave invalid IL.
        il.Body.Instructions.Clear();
        il.Body.ExceptionHandlers.Clear();
        il.Body.Variables.Clear();
        il.Body.InitLocals = false;

        // On the now empty body the cursor sits at the start, so Ret becomes the only instruction,
        // which is valid for a void method.
        new ILCursor(il).Emit(CilOps.Ret);
    }

    // A prefix returning false makes Harmony skip the original.
    static bool Skip() => false;

    // Skips the difficulty window but still applies the mod's fallback default difficulty.
    static bool SkipDifficultyWindow(System.Reflection.MethodBase __originalMethod)
    {
        // The manager type is looked up in the patched method's own assembly; if the type or
        // method is missing, the null checks skip the call and the window is still suppressed.
        // Invoke with null target and arguments requires a static parameterless method.
        AccessTools.DeclaredMethod(__originalMethod.DeclaringType?.Assembly.GetType(
            "CaptainSkillTree.DifficultyManager"), "ApplyFallbackDefault")?.Invoke(null, null);

        return false;
    }
}
