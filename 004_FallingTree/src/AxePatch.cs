/*
 * Takes over the axe's block-break handling on the server. A Harmony prefix on
 * ItemAxe.OnBlockBrokenWith collects the connected tree blocks with
 * FallingEntityPatch.FindTreeLikeAxe and leaves everything below the cut height alone. Wood and
 * leaf blocks at or above the cut become falling-block entities that share a fall direction, the
 * cut height and a per-block horizontal speed. Other blocks, and every block after the tool
 * breaks, are broken in place with shrinking drop amounts. Tool wear is charged per log or once
 * through DurabilityPolicy, and the original method is skipped whenever the prefix handles the
 * tree.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace FallingTree
{
    internal static class AxePatch
    {
        // ---- Tunables (kept local to avoid scattered constants) ----
        private const float TargetHSpeed = 0.4f;  // max horizontal fall speed
        /// <summary>
        /// Speed for the lowest block of the tree; each block gets a speed between this and
        /// TargetHSpeed, scaled by its height.
        /// </summary>
        private const float MinTargetHSpeed = 0.1f; 
        public static void Apply(Harmony harmony, ICoreAPI api)
        {
            // Only patch OnBlockBrokenWith
            var onBlockBrokenWith = AccessTools.Method(typeof(ItemAxe), "OnBlockBrokenWith");
            harmony.Patch(onBlockBrokenWith,
                prefix: new HarmonyMethod(typeof(AxePatch), nameof(OnBlockBrokenWith_Prefix)));
        }

        // ---------------- OnBlockBrokenWith PREFIX ----------------
        private static bool OnBlockBrokenWith_Prefix(
            ItemAxe __instance,
            IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier,
            ref bool __result)
        {
            // Returning true lets the original method run, so only server-side breaks with a
            // server API are taken over.
            if (blockSel == null) return true;
            if (world.Side == EnumAppSide.Client) return true;

            var serverApi = (world as IServerWorldAccessor)?.Api as ICoreServerAPI;
            if (serverApi == null) return true;

            // Global falling-trees toggle
            if (!serverApi.World.Config.GetBool("allowFallingBlocks", false)) return true;

            var byPlayer = byEntity is EntityPlayer ep ? world.PlayerByUid(ep.PlayerUID) : null;

            // Find connected tree material
            int treeLikesLeft, treeLikesRight;
            var dislodged = FallingEntityPatch.FindTreeLikeAxe(world, blockSel.Position, out treeLikesLeft, out treeLikesRight);
            // With no tree material found, the original axe behaviour applies.
            if (dislodged.Count == 0) return true;

            int cutY = blockSel.Position.Y;
            int minYInSet = int.MaxValue;
            int maxYInSet = int.MinValue;
            foreach (var p in dislodged)
            {
                if (p.Y < minYInSet) minYInSet = p.Y;
                if (p.Y > maxYInSet) maxYInSet = p.Y;
            }
            // Max(1, ...) keeps the later division defined when every block shares one Y, such as
            // a single log; heightNorm is then 0.
            int fallHeightApprox = Math.Max(1, maxYInSet - minYInSet);

            bool toolDamagesOnBlockBreak = __instance.DamagedBy != null && __instance.DamagedBy.Contains(EnumItemDamageSource.BlockBreaking);
            bool toolStillOk = true;

            float leavesShake = 1.0f;
            float woodShake = 0.8f;

            int count = 0;
            bool anyWood = false;

            // When true, per-log damage below is suppressed and DamageOnceIfNeeded charges one
            // point after the loop.
            bool damageOncePerInteraction = DurabilityPolicy.OnceMode;

            // Fall direction: entity yaw, else clicked face normal, else +X
            double dirX = 1, dirZ = 0;
            if (byEntity is EntityAgent agent)
            {
                // Yaw becomes a horizontal vector through sin and cos; yaw 0 gives (0, 1),
                // pointing along +Z.
                double yaw = agent.SidedPos.Yaw;
                dirX = Math.Sin(yaw);
                dirZ = Math.Cos(yaw);
            }
            else if (blockSel?.Face != null)
            {
                var n = blockSel.Face.Normali;
                dirX = n.X; dirZ = n.Z;
            }
            else { dirX = 1; dirZ = 0; }
            double len = Math.Sqrt(dirX * dirX + dirZ * dirZ);
            // Normalised so the stored direction is a unit vector; a near-zero length falls back
            // to +X.
            if (len > 1e-6) { dirX /= len; dirZ /= len; } else { dirX = 1; dirZ = 0; }

            while (dislodged.Count > 0)
            {
                var pos = dislodged.Pop();
                // Skipped blocks are neither broken nor counted, because continue also bypasses
                // count++.
                if (pos.Y < cutY) continue;                 // keep stump below cut

                Block block = world.BlockAccessor.GetBlock(pos);
                bool isWood = block.BlockMaterial == EnumBlockMaterial.Wood;
                bool dropsitself = block.Code?.Path?.Contains("branchy") ?? false;
                bool isLeaf = block.BlockMaterial == EnumBlockMaterial.Leaves;

                // Once the axe has broken, toolStillOk is false and the remaining wood and leaves
                // are broken directly instead of falling.
                if (!(isWood | isLeaf) || !toolStillOk)
                {
                    // Leaves drop the decaying leavesShake amount, branchy blocks the decaying
                    // woodShake amount, and everything else a full 1.
                    float dropQuantity = isLeaf ? leavesShake : dropsitself ? woodShake : 1f;
                    world.BlockAccessor.BreakBlock(pos, byPlayer, dropQuantity);
                }
                else // Add falling entities instead
                {
                    // Prevents spawning a second falling entity for a position that already has
                    // one nearby with the same initial position.
                    var existing = world.GetNearestEntity(
                        pos.ToVec3d().Add(0.5, 0.5, 0.5), 1f, 1.5f,
                        e => e is EntityBlockFalling f && f.initialPos.Equals(pos)
                    );

                    if (existing == null)
                    {
                        var fallingBlock = new EntityBlockFalling(block, world.BlockAccessor.GetBlockEntity(pos), pos, null, 1f, true, 0f);

                            fallingBlock.WatchedAttributes.SetBool("fallingtree:dropOnImpact", true);
                            fallingBlock.WatchedAttributes.SetBool("fallingtree:sideways", true);
                            fallingBlock.WatchedAttributes.SetFloat("fallingtree:dirX", (float)dirX);
                            fallingBlock.WatchedAttributes.SetFloat("fallingtree:dirZ", (float)dirZ);
                            fallingBlock.WatchedAttributes.SetInt("fallingtree:cutY", cutY);

                            // Per-block downward speed by height
                            float heightNorm = GameMath.Clamp((pos.Y - minYInSet) / (float)fallHeightApprox, 0f, 1f);
                            // For example, a block at minYInSet gets 0.1, the top block gets 0.4,
                            // and a block halfway up gets 0.25.
                            float hspeed = MinTargetHSpeed + (TargetHSpeed - MinTargetHSpeed) * heightNorm;
                            fallingBlock.WatchedAttributes.SetFloat("fallingtree:hspeed", hspeed);

                            if (isLeaf) fallingBlock.WatchedAttributes.SetBool("fallingtree:isLeaves", true);

                            world.SpawnEntity(fallingBlock);
                    }

                    if (isWood) anyWood = true;

                    // Per-log axe damage if allowed
                    if (toolDamagesOnBlockBreak && !damageOncePerInteraction && isWood)
                    {
                        __instance.DamageItem(world, byEntity, itemslot, 1);
                        // An empty slot means the axe just broke.
                        if (itemslot.Itemstack == null) toolStillOk = false;
                    }
                }

                // Decay shakiness for leaves
                if (isLeaf && leavesShake > 0.03f) leavesShake *= 0.85f;
                // Decay shakiness for branchy blocks
                if (dropsitself)
                {
                    // Each branchy block multiplies the amount by 0.7 until it drops below 0.015:
                    // 0.8, 0.56, 0.392 and so on.
                    if (woodShake > 0.015f)
                    woodShake *= 0.7f;
                }

                // Counts both broken and falling blocks at or above the cut; the sound check below
                // uses this total.
                count++;
            }

            // Single axe damage per felled tree if configured
            DurabilityPolicy.DamageOnceIfNeeded(__instance, world, byEntity, itemslot, toolDamagesOnBlockBreak, anyWood, ref toolStillOk);

            // Tree fall sound for large trees
            if (count > 35 && toolStillOk)
            {
                // Volume is count/100 clamped to 0.25–1, so 50 blocks give 0.5; the sound plays
                // only above 35 blocks and only while the axe is intact.
                serverApi.World.PlaySoundAt(
                    new AssetLocation("sounds/effect/treefell"),
                    blockSel.Position,
                    -0.25,
                    byPlayer,
                    false, 32f,
                    GameMath.Clamp(count / 100f, 0.25f, 1f));
            }

            // Setting __result and returning false makes Harmony skip the original method.
            __result = true;
            return false; // skip original OnBlockBrokenWith
        }
    }
}
