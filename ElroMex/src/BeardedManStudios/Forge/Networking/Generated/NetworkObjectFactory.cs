/*
 * Turns a network create request into a concrete networked object by mapping the integer identity
 * to one of seven object types, and hands unknown identities to the base factory. On a server,
 * requests sent by another peer go through ValidateCreateRequest first, and a false result drops
 * the request with no callback. The type is chosen, the object built and the callback invoked
 * inside the delegate given to MainThreadManager.Run, so the callback fires whenever that delegate
 * runs, not before NetworkCreateObject returns.
 */
using System.Runtime.CompilerServices;

namespace BeardedManStudios.Forge.Networking.Generated
{
	public class NetworkObjectFactory : NetworkObjectFactoryBase
	{
		public override void NetworkCreateObject(NetWorker networker, int identity, uint id, global::BeardedManStudios.Forge.Networking.Frame.FrameStream frame, global::System.Action<NetworkObject> callback)
		{
			// Requests this networker sent itself, or that have no sender, skip validation.
			if (networker.IsServer && frame.Sender != null && frame.Sender != networker.Me)
				if (!ValidateCreateRequest(networker, identity, id, frame))
					return;

			// Set by each known identity case, so it stays false only when the identity falls
			// outside 1 through 7.
			bool availableCallback = false;
			NetworkObject obj = null;
			BeardedManStudios.Forge.Networking.Unity.MainThreadManager.Run(() =>
			{
				switch (identity)
				{
					case 1:
					availableCallback = true;
					obj = new global::ChatManagerNetworkObject(networker, id, frame);
					break;
					case 2:
					availableCallback = true;
					obj = new global::CubeForgeGameNetworkObject(networker, id, frame);
					break;
					case 3:
					availableCallback = true;
					obj = new global::ExampleProximityPlayerNetworkObject(networker, id, frame);
					break;
					case 4:
					availableCallback = true;
					obj = new global::MPTESTSPAWNERNetworkObject(networker, id, frame);
					break;
					case 5:
					availableCallback = true;
					obj = new global::NetworkCameraNetworkObject(networker, id, frame);
					break;
					case 6:
					availableCallback = true;
					obj = new global::PlayerControllerNetworkObject(networker, id, frame);
					break;
					case 7:
					availableCallback = true;
					obj = new global::TestNetworkObject(networker, id, frame);
					break;
				}

				// The base factory invokes the callback itself, so the return keeps it from being
				// called a second time with null.
				if (!availableCallback)
				{
					base.NetworkCreateObject(networker, identity, id, frame, callback);
					return;
				}

				callback?.Invoke(obj);
			});
		}

		bool ValidateCreateRequest(NetWorker networker, int identity, uint id, global::BeardedManStudios.Forge.Networking.Frame.FrameStream frame)
		{
			return true;
		}
	}
}
