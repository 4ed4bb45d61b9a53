using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace FallingTree
{
    public static class FallingEntityPatch
    {
        // Horizontal blocks per second for each unit of fallingtree:hspeed
        private const float HSpeedScale = 25f;
        // How far a tree reaches sideways from the cut block
        private const int MaxTreeRadius = 8;

        // When set, felled blocks are placed where they land instead of dropping, and the axe wears once per tree
        public static bool PlaceOnImpact = false;

        public static void Apply(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(EntityBlockFalling), nameof(EntityBlockFalling.OnGameTick)),
                prefix: new HarmonyMethod(typeof(FallingEntityPatch), nameof(OnGameTick_Prefix)));
            h.Patch(AccessTools.Method(typeof(EntityBlockFalling), nameof(EntityBlockFalling.OnFallToGround)),
                prefix: new HarmonyMethod(typeof(FallingEntityPatch), nameof(OnFallToGround_Prefix)));
        }

        /// <summary>
        /// The wood and leaves connected to the cut block, found face by face; empty when the cut block is no wood or no
        /// leaves are attached, so it is no tree. treeLikesLeft counts the tree blocks below the cut, which stay standing,
        /// treeLikesRight those at or above it.
        /// </summary>
        public static Stack<BlockPos> FindTreeLikeAxe(IWorldAccessor world, BlockPos pos, out int treeLikesLeft, out int treeLikesRight)
        {
            treeLikesLeft = treeLikesRight = 0;
            var tree = new Stack<BlockPos>();
            if (world.BlockAccessor.GetBlock(pos).BlockMaterial != EnumBlockMaterial.Wood) return tree;

            var visited = new HashSet<BlockPos> { pos.Copy() };
            var open = new Queue<BlockPos>(visited);
            bool hasLeaves = false;
            while (open.Count > 0)
            {
                var cur = open.Dequeue();
                tree.Push(cur);
                if (cur.Y < pos.Y) treeLikesLeft++; else treeLikesRight++;

                foreach (var face in BlockFacing.ALLFACES)
                {
                    var next = cur.AddCopy(face);
                    var material = world.BlockAccessor.GetBlock(next).BlockMaterial;
                    if (material != EnumBlockMaterial.Wood && material != EnumBlockMaterial.Leaves) continue;
                    if (Math.Abs(next.X - pos.X) > MaxTreeRadius || Math.Abs(next.Z - pos.Z) > MaxTreeRadius || !visited.Add(next)) continue;
                    hasLeaves |= material == EnumBlockMaterial.Leaves;
                    open.Enqueue(next);
                }
            }

            if (!hasLeaves) tree.Clear();
            return tree;
        }

        // Felled blocks move sideways in the fall direction, before they fall, while they are above the cut
        private static void OnGameTick_Prefix(EntityBlockFalling __instance, float dt)
        {
            var attributes = __instance.WatchedAttributes;
            if (!__instance.Alive || !attributes.GetBool("fallingtree:sideways") || __instance.Pos.Y < attributes.GetInt("fallingtree:cutY")) return;

            float step = attributes.GetFloat("fallingtree:hspeed") * HSpeedScale * dt;
            __instance.Pos.X += attributes.GetFloat("fallingtree:dirX") * step;
            __instance.Pos.Z += attributes.GetFloat("fallingtree:dirZ") * step;
        }

        // Felled blocks end as item drops where they land (leaves always), unless PlaceOnImpact places them
        private static bool OnFallToGround_Prefix(EntityBlockFalling __instance)
        {
            var attributes = __instance.WatchedAttributes;
            bool leaves = attributes.GetBool("fallingtree:isLeaves");
            if (!attributes.GetBool("fallingtree:dropOnImpact") || PlaceOnImpact && !leaves) return true;

            var world = __instance.World;
            foreach (var stack in __instance.Block.GetDrops(world, __instance.Pos.AsBlockPos, null))
            {
                world.SpawnItemEntity(stack, __instance.Pos.XYZ);
            }
            __instance.Die();
            return false;
        }
    }
}
