// Stand-in for the game's axe and falling blocks (Vintagestory.GameContent): a falling block takes the block from its
// start, falls under gravity on each tick and places its block where it lands.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class ItemAxe : Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
            => base.OnBlockBrokenWith(world, byEntity, itemslot, blockSel, dropQuantityMultiplier);
    }

    public class EntityBlockFalling : Entity
    {
        const double Gravity = 20, TerminalSpeed = 30;
        public BlockPos initialPos;
        public Block Block;

        public EntityBlockFalling(Block block, BlockEntity blockEntity, BlockPos initialPos, AssetLocation fallSound, float impactDamageMul, bool canFallSideways, float dustIntensity)
        {
            Block = block;
            this.initialPos = initialPos.Copy();
            Code = new AssetLocation("blockfalling");
            Pos.SetPos(initialPos.X + 0.5, initialPos.Y, initialPos.Z + 0.5);
        }

        /// <summary>On spawning the falling block takes the block away from where it stood.</summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            World.BlockAccessor.SetBlock(0, initialPos);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnGameTick(float dt)
        {
            if (!Alive) return;
            Pos.Motion.Y = Math.Max(Pos.Motion.Y - Gravity * dt, -TerminalSpeed);
            double y = Pos.Y + Pos.Motion.Y * dt;
            var below = new BlockPos((int)Math.Floor(Pos.X), (int)Math.Floor(y), (int)Math.Floor(Pos.Z), Pos.Dimension);
            if (y < 0 || World.BlockAccessor.GetBlock(below).BlockId != 0)
            {
                Pos.Y = below.Y + 1;
                OnFallToGround(Pos.Motion.Y);
                return;
            }
            Pos.Y = y;
        }

        /// <summary>Lands: places the block where it came to rest, or drops it as items where that spot is taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnFallToGround(double motionY)
        {
            var pos = Pos.AsBlockPos;
            if (World.BlockAccessor.GetBlock(pos).BlockId == 0) World.BlockAccessor.SetBlock(Block.BlockId, pos);
            else
                foreach (var stack in Block.GetDrops(World, pos, null))
                    World.SpawnItemEntity(stack, Pos.XYZ);
            Die();
        }
    }
}
