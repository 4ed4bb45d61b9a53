/*
 * Gives a container block entity an inventory sized from the mod config and, on the client, keeps
 * a contents renderer in step with its slots. Initialize runs the base setup first. On the client
 * it then creates and registers the renderer, which is refreshed on every slot change, on each
 * load of synced tree data and once at the start. Removal and unload unregister and dispose the
 * renderer, and then clear the field.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace ContainersBundle;

public class BlockEntityCBContainer : BlockEntityGenericTypedContainer
{
    private CBContainerContentsRenderer renderer;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        if (api is ICoreClientAPI capi)
        {
            renderer = new CBContainerContentsRenderer(capi, Pos);
            capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "cbcontainercontents");
            // The null-conditional is needed because DisposeRenderer sets renderer to null while
            // this handler stays subscribed.
            Inventory.SlotModified += _ => renderer?.SetContentsLevel(Pos);
            renderer.SetContentsLevel(Pos);
        }
    }

    // The six container kinds take their slots and dialog columns from the config: the server's, which clients receive on join
    protected override void InitInventory(Block block)
    {
        base.InitInventory(block);

        ContainersBundleConfig config = Api.ModLoader.GetModSystem<ContainersBundleModSystem>().Config;
        // A block whose first code part matches none of these cases keeps the inventory that the
        // base method built.
        switch (block.FirstCodePart())
        {
            case "wickerbasket": Resize(config.wickerBasketSlots, config.wickerBasketColumns); break;
            case "woodenbox": Resize(config.woodenBoxSlots, config.woodenBoxColumns); break;
            case "longcrate": Resize(config.longCrateSlots, config.longCrateColumns); break;
            case "linencrate": Resize(config.linenCrateSlots, config.linenCrateColumns); break;
            case "cupboard": Resize(config.cupboardSlots, config.cupboardColumns); break;
            case "exquisitechest": Resize(config.exquisiteChestSlots, config.exquisiteChestColumns); break;
        }
    }

    private void Resize(int slots, int columns)
    {
        quantitySlots = slots;
        quantityColumns = columns;
        // The inventory that base.InitInventory built is replaced here, so the slot count comes
        // from the config values.
        inventory = new InventoryGeneric(slots, null, null, null);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        // renderer is only set on the client, so on the server this does nothing.
        renderer?.SetContentsLevel(Pos);
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        DisposeRenderer();
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        DisposeRenderer();
    }

    private void DisposeRenderer()
    {
        (Api as ICoreClientAPI)?.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
        renderer?.Dispose();
        renderer = null;
    }
}
