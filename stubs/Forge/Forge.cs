// Stand-in for Forge networking (plain, offline: no socket): the base types the game and its network-object factory use.
using System;

namespace BeardedManStudios.Forge.Networking
{
    public class NetworkingPlayer
    {
    }

    public enum Receivers { All, Others, Owner, Server, Target }

    public abstract class NetWorker
    {
        public bool IsServer { get; protected set; }
        public NetworkingPlayer Me { get; protected set; }
    }

    public struct RPCInfo
    {
    }

    // The arguments of a remote call, read in order with GetNext.
    public class RpcArgs
    {
        private int next;

        public object[] Args { get; private set; }
        public RPCInfo Info { get; private set; }

        public RpcArgs(object[] args, RPCInfo info)
        {
            Args = args;
            Info = info;
        }

        public T GetNext<T>() { return (T)Args[next++]; }
    }

    // Owned when created locally (no frame) or from a frame this networker itself sent.
    public abstract class NetworkObject
    {
        public NetWorker Networker { get; private set; }
        public uint NetworkId { get; private set; }
        public bool IsOwner { get; protected set; }

        protected NetworkObject(NetWorker networker, uint id, Frame.FrameStream frame)
        {
            Networker = networker;
            NetworkId = id;
            IsOwner = frame == null || (networker != null && frame.Sender == networker.Me);
        }
    }

    public interface INetworkObjectFactory
    {
        void NetworkCreateObject(NetWorker networker, int identity, uint id, Frame.FrameStream frame, Action<NetworkObject> callback);
    }
}

namespace BeardedManStudios.Forge.Networking.Frame
{
    public abstract class FrameStream
    {
        public NetworkingPlayer Sender { get; protected set; }
    }
}

namespace BeardedManStudios.Forge.Networking.Unity
{
    // There is no network thread here, so work meant for the main thread runs at once.
    public static class MainThreadManager
    {
        public static void Run(Action action)
        {
            action?.Invoke();
        }
    }
}

namespace BeardedManStudios.Forge.Networking.Lobby
{
    public class LobbyService
    {
        public class LobbyServiceNetworkObject : NetworkObject
        {
            public LobbyServiceNetworkObject(NetWorker networker, uint id, Frame.FrameStream frame) : base(networker, id, frame) { }
        }
    }
}

namespace BeardedManStudios.Forge.Networking.Generated
{
    // The player's synced flags (held; nothing is sent).
    public class PlayerControllerNetworkObject : NetworkObject
    {
        public bool climbing { get; set; }
        public bool downaction { get; set; }
        public bool flipx { get; set; }
        public bool guard { get; set; }
        public bool ledge { get; set; }
        public bool upaction { get; set; }

        public PlayerControllerNetworkObject(NetWorker networker, uint id, Frame.FrameStream frame) : base(networker, id, frame) { }
    }
}
