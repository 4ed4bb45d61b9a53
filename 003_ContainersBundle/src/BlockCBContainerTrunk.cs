/*
 * A trunk block type that adds no members to BlockCBContainer.
 */
namespace ContainersBundle;

public class BlockCBContainerTrunk : BlockCBContainer
{
}
