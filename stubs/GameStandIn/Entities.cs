// Stand-in for the game's entities (Vintagestory.API.Common.Entities): positions, players, dropped items.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public int Dimension;
        public Vec3d Motion = new Vec3d();
        public EntityPos() { }
        public EntityPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
        public void SetPos(Vec3d v) => SetPos(v.X, v.Y, v.Z);
        public EntityPos Copy() => new EntityPos(X, Y, Z) { Yaw = Yaw, Dimension = Dimension, Motion = Motion.Clone() };
        public double DistanceTo(Vec3d v) => XYZ.DistanceTo(v);
    }

    public class EntityControls
    {
        public bool ShiftKey;
        public bool CtrlKey;
    }

    public abstract class Entity
    {
        public long EntityId;
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityPos Pos = new EntityPos();
        public EntityPos ServerPos = new EntityPos();
        public SyncedTreeAttribute WatchedAttributes = new();
        public TreeAttribute Attributes = new();
        public bool Alive = true;
        public AssetLocation Code;

        public virtual EntityPos SidedPos => World?.Side == EnumAppSide.Server ? ServerPos : Pos;
        public virtual bool ShouldDespawn => !Alive;

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api; World = api.World;
        }

        public virtual void OnGameTick(float dt) { }

        public virtual void Die() { Alive = false; }
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new();
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player => World?.PlayerByUid(PlayerUID);
        public override EntityPos SidedPos => Pos;
        /// <summary>The eye's position, where the camera stands.</summary>
        public Vec3d CameraPos => Pos.XYZ.Add(0, 1.5, 0);

        /// <summary>Calls handler with each slot of the player's hotbar (offhand included) until it returns false.</summary>
        public void WalkInventory(OnInventorySlot handler)
        {
            foreach (var slot in Player.InventoryManager.GetHotbarInventory()) if (!handler(slot)) return;
        }
    }

    /// <summary>A stack lying in the world; it falls onto the block below.</summary>
    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
        public ItemSlot Slot => new ItemSlot(null) { Itemstack = Itemstack };

        /// <summary>
        /// The item falls straight down at a fixed 20 blocks a second, stopping at the top of the
        /// first non-air block or at y 0, with no motion, collision or sliding; in the game an item
        /// entity moves by its physics behaviour.
        /// </summary>
        public override void OnGameTick(float dt)
        {
            var below = new BlockPos((int)Math.Floor(Pos.X), (int)Math.Floor(Pos.Y - 0.01), (int)Math.Floor(Pos.Z));
            if (Pos.Y > 0 && World.BlockAccessor.GetBlock(below).BlockId == 0) Pos.Y = Math.Max(Math.Floor(Pos.Y - 0.01), Pos.Y - 20 * dt);
            ServerPos.SetPos(Pos.XYZ);
        }
    }
}
