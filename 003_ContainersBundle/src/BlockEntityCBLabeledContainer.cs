/*
 * Adds a coloured, one-line text label to the container. Shift+right-clicking with a pigment takes
 * that pigment's colour and, on the client, opens a text dialog that previews each edit through
 * the label renderer. The saved text reaches the server as a client packet, is stored and marked
 * dirty, and reaches clients again through the tree attributes, which refresh the renderer. Text
 * and colour persist under "text" and "color".
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ContainersBundle;

public class BlockEntityCBLabeledContainer : BlockEntityCBContainer
{
    // The packet the game's text dialog sends when the player saves the label
    private const int SaveLabelPacketId = 1000;

    public string text = "";
    /// <summary>
    /// Packed RGBA from ColorUtil.ColorFromRgba. It is 0 when the tree held no "color" entry.
    /// </summary>
    public int color;

    private ChestLabelRenderer labelRenderer;
    private GuiDialogBlockEntityTextInput editDialog;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        if (api is ICoreClientAPI capi)
        {
            labelRenderer = new ChestLabelRenderer(Pos, capi);
            labelRenderer.SetRotation(MeshAngle);
            labelRenderer.SetNewText(text, color);
        }
    }

    // Shift+right-click holding a pigment writes the label; any other right-click opens the container
    public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
    {
        JsonObject pigment = byPlayer.InventoryManager.ActiveHotbarSlot.Itemstack?.Collectible.Attributes?["pigment"];
        if (!byPlayer.Entity.Controls.ShiftKey || pigment?.Exists != true)
        {
            return base.OnPlayerRightClick(byPlayer, blockSel);
        }

        // The label is written in the pigment's colour
        color = ColorUtil.ColorFromRgba(pigment["color"]["red"].AsInt(), pigment["color"]["green"].AsInt(), pigment["color"]["blue"].AsInt(), 255);

        // Only one dialog is open at a time: OnClosed clears the field, so a further click while
        // it is open only updates the colour.
        if (Api is ICoreClientAPI capi && editDialog == null)
        {
            editDialog = new GuiDialogBlockEntityTextInput(Lang.Get("Edit Label text"), Pos, text, capi,
                new TextAreaConfig { MaxWidth = 130, MaxLines = 1 });
            // Cancelling redraws the stored text, which undoes the edits the dialog previewed.
            editDialog.OnCloseCancel = () => labelRenderer?.SetNewText(text, color);
            editDialog.OnTextChanged = newText => labelRenderer?.SetNewText(newText, color);
            editDialog.OnClosed += () => editDialog = null;
            editDialog.TryOpen();
        }

        return true;
    }

    public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
        if (packetid == SaveLabelPacketId)
        {
            // The packet body is read as UTF-8 text, and MarkDirty(true) sends the new state so
            // clients redraw the label.
            text = Encoding.UTF8.GetString(data);
            MarkDirty(true);
            return;
        }

        base.OnReceivedClientPacket(player, packetid, data);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
    {
        base.FromTreeAttributes(tree, worldForResolving);
        text = tree.GetString("text", "");
        color = tree.GetInt("color");
        // Rotation is set again with the text, so the label follows the MeshAngle that was just
        // loaded.
        labelRenderer?.SetRotation(MeshAngle);
        labelRenderer?.SetNewText(text, color);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("text", text);
        tree.SetInt("color", color);
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        labelRenderer?.Dispose();
        labelRenderer = null;
        // An edit dialog left open is closed when the block is removed.
        editDialog?.TryClose();
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        labelRenderer?.Dispose();
        labelRenderer = null;
    }
}
