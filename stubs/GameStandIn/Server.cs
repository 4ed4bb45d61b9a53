// Stand-in for the game's Vintagestory.API.Server: the server's API, players, network and events.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);
    public delegate void PlayerDelegate(IServerPlayer byPlayer);

    public interface IServerPlayer : IPlayer { }

    public interface IServerWorldAccessor : IWorldAccessor { }

    public interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType<T>();
        new IServerNetworkChannel RegisterMessageType(Type type);
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        IServerNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(IServerPlayer player, Vintagestory.API.MathTools.BlockPos pos, int packetId, byte[] data = null);
    }

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerJoin;
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerWorldAccessor World { get; }
        new IServerNetworkAPI Network { get; }
        new IServerEventAPI Event { get; }
    }
}
