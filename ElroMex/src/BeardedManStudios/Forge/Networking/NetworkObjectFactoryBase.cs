/*
 * Default factory that builds a lobby service object only for identity -50; every other identity
 * reaches the callback with a null object.
 */
using BeardedManStudios.Forge.Networking.Generated;
using BeardedManStudios.Forge.Networking.Lobby;

namespace BeardedManStudios.Forge.Networking
{
    public class NetworkObjectFactoryBase : INetworkObjectFactory
    {
        public virtual void NetworkCreateObject(NetWorker networker, int identity, uint id, Frame.FrameStream frame, System.Action<NetworkObject> callback)
        {
            NetworkObject obj = null;
            if (identity == -50) { obj = new LobbyService.LobbyServiceNetworkObject(networker, id, frame); }
            callback?.Invoke(obj);
        }
    }
}
