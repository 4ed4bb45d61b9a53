/*
 * A container block type that declares no members beyond the game's generic typed container.
 */
using Vintagestory.GameContent;

namespace ContainersBundle;

public class BlockCBContainer : BlockGenericTypedContainer
{
}
