/*
 * Sets up the flicker effect on the client. Start stores the client API in a static field, creates
 * the hotkey handler, loads saved settings and patches GetLightHsv with a Harmony postfix; Dispose
 * closes the dialog and removes the patches. The postfix scales the third byte of the light array
 * returned by the original method by a factor that follows a sine wave between a set minimum and
 * maximum. Lights whose item or block code path contains lantern, candle or lamp share one cycle,
 * and all others share a torch cycle. Each cycle's length is redrawn at random within its range
 * once per cycle, and the dialog writes the same static fields the postfix reads.
 */
using HarmonyLib;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace FlickeringLights
{
    public class FlickeringLightsModSystem : ModSystem
    {
        internal static ICoreClientAPI Client;

        private bool _patched = false;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            // Start runs on both sides, but only the client patches, and only once per instance.
            if (api.Side != EnumAppSide.Client || _patched)
            {
                return;
            }
            Client = api as ICoreClientAPI;
            if (Client == null)
            {
                return;
            }
            new FlickeringLightsInputHandler(Client);
            // The saved settings apply from the start, before the dialog is first opened.
            FlickeringLightsConfigDialog.LoadSettings(Client);
            var harmony = new Harmony("com.lansatia.flickeringlights");

            var mOrig = AccessTools.Method(typeof(CollectibleObject), "GetLightHsv", new Type[] {
                typeof(IBlockAccessor), typeof(BlockPos), typeof(ItemStack)
            });
            var mPost = new HarmonyMethod(typeof(FlickerGetLightHsvPatch), "Postfix");
            harmony.Patch(mOrig, postfix: mPost);

            // BlockLantern gets the same postfix separately, and this patch is skipped when the
            // lookup finds nothing.
            var mLantern = AccessTools.Method(typeof(BlockLantern), "GetLightHsv", new Type[] {
                typeof(IBlockAccessor), typeof(BlockPos), typeof(ItemStack)
                });
            if (mLantern != null) harmony.Patch(mLantern, postfix: mPost);

            Client.Logger.Notification("[FlickeringLights] Harmony patched for held/dropped items");

            _patched = true;
        }

        public override void Dispose()
        {
            FlickeringLightsConfigDialog.Reset();
            // Leaving the world unpatches, so a world joined later in the same process patches once.
            if (_patched) new Harmony("com.lansatia.flickeringlights").UnpatchAll("com.lansatia.flickeringlights");
        }
    }

    public static class FlickerGetLightHsvPatch
    {
        /// <summary>
        /// Static initializers run in declaration order, so _rnd and the cycle bounds are set
        /// before RandomTorchCycle and RandomLanternCycle are first called below.
        /// </summary>
        private static readonly Random _rnd = new Random();
        public static float TorchMinFactor = 0.75f;
        public static float TorchMaxFactor = 1f;
        public static double TorchCycleMinMs = 100;
        public static double TorchCycleMaxMs = 300;
        private static double _torchCycleMs = RandomTorchCycle();
        /// <summary>
        /// Starting at zero makes the first call draw a fresh cycle length.
        /// </summary>
        private static double _nextTorchShuffleMs = 0;

        public static float LanternMinFactor = 0.75f;
        public static float LanternMaxFactor = 1f;
        public static double LanternCycleMinMs = 500;
        public static double LanternCycleMaxMs = 1000;
        private static double _lanternCycleMs = RandomLanternCycle();
        private static double _nextLanternShuffleMs = 0;

        /// <summary>
        /// Draws a uniform length in [min, max); with 100 and 300, a NextDouble of 0.5 gives 200
        /// ms.
        /// </summary>
        private static double RandomTorchCycle() => TorchCycleMinMs + _rnd.NextDouble() * (TorchCycleMaxMs - TorchCycleMinMs);
        private static double RandomLanternCycle() => LanternCycleMinMs + _rnd.NextDouble() * (LanternCycleMaxMs - LanternCycleMinMs);

        public static void Postfix(ref byte[] __result, IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack)
        {
            // Results with fewer than three bytes pass through unchanged.
            if (__result == null || __result.Length < 3) return;

            byte r = __result[0];
            byte g = __result[1];
            byte b = __result[2];

            // Skip things that are 0 and won't change
            if (b == 0) return;

            bool isLantern = false;
            // Check Item code
            string itemPath = stack?.Collectible?.Code?.Path?.ToLowerInvariant();
            if (itemPath != null && (itemPath.Contains("lantern") || itemPath.Contains("candle") || itemPath.Contains("lamp")))
            {
                isLantern = true;
            }
            else
            {
                // Check Block code
                try
                {
                    // Any failure in this lookup is swallowed and leaves the light classed as a
                    // torch.
                    string blockPath = blockAccessor.GetBlock(pos)?.Code?.Path?.ToLowerInvariant();
                    if (blockPath != null && (blockPath.Contains("lantern") || blockPath.Contains("candle") || blockPath.Contains("lamp")))
                    {
                        isLantern = true;
                    }
                }
                catch { }
            }

            // All lights of a category share one clock and one cycle state, so they pulse in step.
            double ms = FlickeringLightsModSystem.Client.InWorldEllapsedMilliseconds;
            float factor;

            if (isLantern)
            {
                if (ms >= _nextLanternShuffleMs)
                {
                    _lanternCycleMs = RandomLanternCycle();
                    _nextLanternShuffleMs = ms + _lanternCycleMs;
                }
                // The phase runs in [0,1) through the current cycle. Because it is taken modulo
                // the cycle length, a newly drawn length can make the phase jump.
                double phase = (ms % _lanternCycleMs) / _lanternCycleMs;
                factor = LanternMinFactor + (LanternMaxFactor - LanternMinFactor) * (0.5f * (float)(Math.Sin(phase * 2.0 * Math.PI) + 1.0));
            }
            else
            {
                if (ms >= _nextTorchShuffleMs)
                {
                    _torchCycleMs = RandomTorchCycle();
                    _nextTorchShuffleMs = ms + _torchCycleMs;
                }
                double phase = (ms % _torchCycleMs) / _torchCycleMs;
                // The sine is mapped to [0,1] and then onto [min, max]. With 0.75 and 1, phase
                // 0.25 gives 1 and phase 0.75 gives 0.75.
                factor = TorchMinFactor + (TorchMaxFactor - TorchMinFactor) * (0.5f * (float)(Math.Sin(phase * 2.0 * Math.PI) + 1.0));
            }

            // The scaled value is truncated and then clamped to 0..15; for example, a b of 14 at
            // factor 0.75 gives 10.5, which is stored as 10.
            int newLight = (int)(b * factor);
            newLight = Math.Clamp(newLight, 0, 15);

            // A new array is returned, so the original method's array is not written to, and the
            // first two bytes are copied as they were.
            __result = new byte[] { r, g, (byte)newLight };
        }
    }
}
