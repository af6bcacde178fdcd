/*
 * BepInEx entry point whose only job is calling Silencer.Start on Awake, which patches other mods'
 * pop-up methods so they do nothing.
 */
using BepInEx;
using BepInEx.Logging;

namespace NoPopUpsInMyValheim
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class NoPopUpsInMyValheimPlugin : BaseUnityPlugin
    {
        internal const string ModName = "NoPopUpsInMyValheim";
        internal const string ModGUID = "MibeTor.NoPopUpsInMyValheim";
        internal const string ModVersion = "1.0.0";

        /// <summary>
        /// Shared log source that Silencer writes its warnings and results to.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);

        public void Awake()
        {
            Silencer.Start();
        }
    }
}
