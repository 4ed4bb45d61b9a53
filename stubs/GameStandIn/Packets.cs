// Stand-in for the game's client packet classes (global namespace): the engine's tool-mode packet.
public class Packet_Client
{
    public int Id;
    public Packet_ToolMode ToolMode;
}

public class Packet_ToolMode
{
    public int Mode;
    public int X;
    public int Y;
    public int Z;
}
