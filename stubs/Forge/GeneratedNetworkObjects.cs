// Stand-in for the Forge code-generated network objects in the global namespace that the game's NetworkObjectFactory builds.
using BeardedManStudios.Forge.Networking;
using BeardedManStudios.Forge.Networking.Frame;

public class ChatManagerNetworkObject : NetworkObject
{
    public ChatManagerNetworkObject(NetWorker networker, uint id, FrameStream frame) : base(networker, id, frame) { }
}

public class CubeForgeGameNetworkObject : NetworkObject
{
    public CubeForgeGameNetworkObject(NetWorker networker, uint id, FrameStream frame) : base(networker, id, frame) { }
}

public class ExampleProximityPlayerNetworkObject : NetworkObject
{
    public ExampleProximityPlayerNetworkObject(NetWorker networker, uint id, FrameStream frame) : base(networker, id, frame) { }
}

public class MPTESTSPAWNERNetworkObject : NetworkObject
{
    public MPTESTSPAWNERNetworkObject(NetWorker networker, uint id, FrameStream frame) : base(networker, id, frame) { }
}

public class NetworkCameraNetworkObject : NetworkObject
{
    public NetworkCameraNetworkObject(NetWorker networker, uint id, FrameStream frame) : base(networker, id, frame) { }
}

// The factory's name for the player's network object, which characters hold by its generated name.
public class PlayerControllerNetworkObject : BeardedManStudios.Forge.Networking.Generated.PlayerControllerNetworkObject
{
    public PlayerControllerNetworkObject(NetWorker networker, uint id, FrameStream frame) : base(networker, id, frame) { }
}

public class TestNetworkObject : NetworkObject
{
    public TestNetworkObject(NetWorker networker, uint id, FrameStream frame) : base(networker, id, frame) { }
}
