/*
 * A labeled container type that adds no members to BlockEntityCBLabeledContainer.
 */
namespace ContainersBundle;

public class BlockEntityLabeledGenericTypedContainer : BlockEntityCBLabeledContainer
{
}
