/*
 * Fixed catalogue of named selection sizes, built once by the static constructor and looked up
 * both by code and by packed sizes. A preset whose X and Z sizes differ gets a rotated twin with
 * those two sizes swapped, sharing the preset's index and code. Only the size lookup holds that
 * twin, so a selection matches its preset whichever horizontal way it faces. Custom is held in
 * neither lookup and serves as the fallback for unknown sizes.
 */
using System.Collections.Generic;

namespace BetterChisel.Selection
{
    public class ChiselSelectionPreset : CuboidSelection
    {
        /// <summary>
        /// One entry per code, always holding the unrotated preset.
        /// </summary>
        private static readonly Dictionary<string, ChiselSelectionPreset> PresetsByCode = new();
        /// <summary>
        /// Keyed by PackedSizes, and holding both orientations of each preset.
        /// </summary>
        private static readonly Dictionary<int, ChiselSelectionPreset> PresetsBySizes = new();

        /// <summary>
        /// Returned by FromCode("custom") and by FromSelection whenever no size matches.
        /// </summary>
        public static readonly ChiselSelectionPreset Custom;

        static ChiselSelectionPreset()
        {
            void AddPreset(ChiselSelectionPreset preset)
            {
                PresetsByCode[preset.Code] = preset;
                PresetsBySizes[preset.PackedSizes] = preset;

                var rotated = preset.Rotated;
                // Presets with equal X and Z, such as slab 16×8×16 or cube 8×8×8, are their own
                // rotation; strip 16×1×1 adds a twin keyed by 1×1×16.
                if (rotated != preset)
                {
                    PresetsBySizes[rotated.PackedSizes] = rotated;
                }
            }

            AddPreset(new ChiselSelectionPreset(0, "slab", 16, 8, 16));
            AddPreset(new ChiselSelectionPreset(1, "pillar", 8, 16, 8));
            AddPreset(new ChiselSelectionPreset(2, "cube", 8, 8, 8));
            AddPreset(new ChiselSelectionPreset(3, "plane", 16, 16, 1));
            AddPreset(new ChiselSelectionPreset(4, "strip", 16, 1, 1));
            Custom = new ChiselSelectionPreset(5, "custom", 0, 0, 0);
        }

        public static string[] Codes
        {
            get
            {
                var keys = PresetsByCode.Keys;
                var i = 0;
                // One extra slot for Custom, which always comes last after the dictionary's keys.
                var array = new string[1 + keys.Count];
                foreach (var code in keys)
                {
                    array[i++] = code;
                }

                array[i++] = Custom.Code;
                return array;
            }
        }

        public int Index { get; }

        public string Code { get; }

        public ChiselSelectionPreset Rotated { get; }

        private ChiselSelectionPreset(int index, string code, int sizeX, int sizeY, int sizeZ) : base(
            sizeX, sizeY, sizeZ)
        {
            Index = index;
            Code = code;
            // The twin's constructor points back at this preset, so Rotated.Rotated returns the
            // original.
            Rotated = sizeX != sizeZ ? new ChiselSelectionPreset(this) : this;
        }

        private ChiselSelectionPreset(ChiselSelectionPreset preset) : base(
            preset.SizeZ, preset.SizeY, preset.SizeX)
        {
            Index = preset.Index;
            Code = preset.Code;
            Rotated = preset;
        }

        public static ChiselSelectionPreset FromCode(string code)
        {
            // An unknown code other than "custom" throws KeyNotFoundException from the dictionary
            // indexer.
            return code == Custom.Code ? Custom : PresetsByCode[code];
        }

        public static ChiselSelectionPreset FromSelection(CuboidSelection selection)
        {
            // Matches on sizes only, so a rotated selection returns the rotated twin rather than
            // the base preset.
            return PresetsBySizes.TryGetValue(selection.PackedSizes, out var preset) ? preset : Custom;
        }
    }
}
