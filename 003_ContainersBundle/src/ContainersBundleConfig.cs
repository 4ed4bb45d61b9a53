/*
 * Holds the slot count and the column count for each of six container kinds. It is saved to and
 * read from ContainersBundleConfig.json. The ProtoBuf attributes also make it the message the
 * server sends to each joining client. The copy constructor copies all twelve values from an
 * existing config.
 */
using System.ComponentModel;
using ProtoBuf;

namespace ContainersBundle;

[ProtoContract]
public class ContainersBundleConfig
{
    /// <summary>
    /// The member numbers identify fields in the message, so server and client must number them the
    /// same way.
    /// </summary>
    [ProtoMember(1)]
    [DefaultValue(6)]
    public int wickerBasketSlots = 6;
    
    [ProtoMember(2)]
    [DefaultValue(3)]
    public int wickerBasketColumns = 3;
    
    [ProtoMember(3)]
    [DefaultValue(10)]
    public int woodenBoxSlots = 10;
    
    [ProtoMember(4)]
    [DefaultValue(4)]
    public int woodenBoxColumns = 4;

    [ProtoMember(5)]
    [DefaultValue(12)]
    public int longCrateSlots = 12;
    
    [ProtoMember(6)]
    [DefaultValue(4)]
    public int longCrateColumns = 4;
    
    [ProtoMember(7)]
    [DefaultValue(24)]
    public int linenCrateSlots = 24;

    [ProtoMember(8)]
    [DefaultValue(6)]
    public int linenCrateColumns = 6;
    
    [ProtoMember(9)]
    [DefaultValue(36)]
    public int cupboardSlots = 36;
    
    [ProtoMember(10)]
    [DefaultValue(9)]
    public int cupboardColumns = 9;
    
    [ProtoMember(11)]
    [DefaultValue(49)]
    public int exquisiteChestSlots = 49;

    [ProtoMember(12)]
    [DefaultValue(7)]
    public int exquisiteChestColumns = 7;
    
    /// <summary>
    /// Kept so instances can still be made without arguments, as protobuf-net does by default when
    /// reading a message.
    /// </summary>
    public ContainersBundleConfig() { }

    /// <summary>
    /// Used when rewriting a loaded config, so the file is written back with the same values that
    /// were read.
    /// </summary>
    public ContainersBundleConfig(ContainersBundleConfig previousConfig)
    {
        wickerBasketSlots = previousConfig.wickerBasketSlots;
        woodenBoxSlots = previousConfig.woodenBoxSlots;
        longCrateSlots = previousConfig.longCrateSlots;
        linenCrateSlots = previousConfig.linenCrateSlots;
        cupboardSlots = previousConfig.cupboardSlots;
        exquisiteChestSlots = previousConfig.exquisiteChestSlots;
        
        wickerBasketColumns = previousConfig.wickerBasketColumns;
        woodenBoxColumns = previousConfig.woodenBoxColumns;
        longCrateColumns = previousConfig.longCrateColumns;
        linenCrateColumns = previousConfig.linenCrateColumns;
        cupboardColumns = previousConfig.cupboardColumns;
        exquisiteChestColumns = previousConfig.exquisiteChestColumns;
    }
}
