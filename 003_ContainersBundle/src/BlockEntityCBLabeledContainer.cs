namespace ContainersBundle;

public class BlockEntityCBLabeledContainer : BlockEntityCBContainer
{
}
