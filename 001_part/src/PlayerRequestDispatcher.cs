/*
 * Builds binary request packets for player actions and sends them to the server through an
 * injected network interface. Each Request method wraps the one shared MemoryStream in a new
 * PettingWriter, writes a one-byte Request code, then the player ID as source, then that action's
 * fields in a fixed order, and passes the stream to SendPacketToServer. The build requests also
 * append clientPredictionIndex, return a key made from the player ID and that same index, and then
 * increment the index. Inject must run before any request method, because it stores the interface
 * and creates the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using Zenject;

public class PlayerRequestDispatcher {
	/// <summary>
	/// Called by Zenject at injection time; the stream starts with a capacity of 32 bytes and grows
	/// as larger packets are written.
	/// </summary>
	[Inject]
	public void Inject(INetworkInterface networkInterface) {
		this.networkInterface = networkInterface;
		requestStream = new MemoryStream(32);
	}

	public const string ClientPredictionIDKey = "cl_p";

	/// <summary>
	/// Counter written into every build, stack, fence and pipe packet and advanced once per such
	/// request. It is not kept per player, so all player IDs passed in share one sequence.
	/// </summary>
	public int clientPredictionIndex;

	/// <summary>
	/// Joins the player ID and index with a dash, so player 42 at index 7 gives "42-7". The dash
	/// keeps player 4 at index 27 ("4-27") distinct from that key.
	/// </summary>
	public static string ClientPredictionKeyFromIndex(ulong player, int index) {
		return player + "-" + index;
	}
	
	/// <summary>
	/// Position and rotation are unwrapped from v3 and quat and written through the writer's
	/// Vector3 and Quaternion overloads, followed by the float speed.
	/// </summary>
	public void RequestPlayerMove(ulong playerID, v3 pos, quat rot, float speed) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.PLAYER_MOVE);

		writer.Write(playerID); // Source

		writer.Write(pos.vector3);
		writer.Write(rot.quaternion);

		writer.Write(speed);
		
		networkInterface.SendPacketToServer(requestStream);
	}

	public void RequestSave(ulong playerID, ulong target) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.SAVE);

		writer.Write(playerID); // Source

		writer.Write(target);
		
		networkInterface.SendPacketToServer(requestStream);
	}

	public void RequestChangeCosmetic(ulong playerID, int cosmeticItem) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.CHANGE_COSMETIC);
		
		writer.Write(playerID); // Source

		writer.Write(cosmeticItem);

		networkInterface.SendPacketToServer(requestStream);
	}

	public void RequestUpgradeChange(ulong playerID, int upgradeID, bool isAdding) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.ADD_UPGRADE_SLOT_ITEM);
		
		writer.Write(playerID); // Source

		writer.Write(upgradeID);
		// The bool is sent as an explicit byte: 1 when adding, 0 when removing.
		writer.Write((byte)(isAdding?1:0));

		networkInterface.SendPacketToServer(requestStream);
	}

	public string RequestStackBuild(ulong playerID, int type, Vector3 pos, float rot, ulong stackedOn, int stackIndex) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.BUILD_STACK);
		
		writer.Write(playerID); // Source

		writer.Write(type);

		writer.Write(pos.x);
		writer.Write(pos.y);
		writer.Write(pos.z);

		writer.Write(rot);

		writer.Write(stackedOn);

		// Only the low byte of stackIndex is sent, so values from 0 to 255 arrive intact, and 300
		// would arrive as 44.
		writer.Write((byte)stackIndex);
		
		// The index is written before the send, and the returned key is built from that same value
		// before the increment, so the key always matches the index in the packet.
		writer.Write(clientPredictionIndex);

		networkInterface.SendPacketToServer(requestStream);
		
		string key = PlayerRequestDispatcher.ClientPredictionKeyFromIndex(playerID, clientPredictionIndex);
		clientPredictionIndex++;
		return key;
	}

	public string RequestBuild(ulong playerID, int type, Vector3 pos, float rot, ulong parent=0, bool doNotSave=false) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.BUILD);
		
		writer.Write(playerID); // Source

		writer.Write(type);

		writer.Write(pos.x);
		writer.Write(pos.y);
		writer.Write(pos.z);

		writer.Write(rot);

		// Flag byte in which bit 1 means a parent follows and bit 0 means doNotSave. For example,
		// parent 5 with doNotSave true gives 0b11 = 3, and no parent with doNotSave false gives 0.
		byte bits = 0;
		if (parent != 0) {
			bits |= (1 << 1);
		}
		if (doNotSave) {
			bits |= (1 << 0);
		}
		writer.Write(bits);
		
		// The parent ID is written only when bit 1 is set, so the packet is eight bytes shorter
		// without a parent, and the reader must check the flag before reading the prediction
		// index.
		if (parent != 0)
			writer.Write(parent);

		writer.Write(clientPredictionIndex);

		networkInterface.SendPacketToServer(requestStream);

		string key = PlayerRequestDispatcher.ClientPredictionKeyFromIndex(playerID, clientPredictionIndex);
		clientPredictionIndex++;
		return key;
	}

	/// <summary>
	/// Sends two end points as six floats, x, y, z for the first point and then for the second,
	/// with no rotation.
	/// </summary>
	public string RequestFenceBuild(ulong playerID, int type, Vector3 pos, Vector3 pos2) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.FENCE_BUILD);
		
		writer.Write(playerID); // Source

		writer.Write(type);

		writer.Write(pos.x);
		writer.Write(pos.y);
		writer.Write(pos.z);

		writer.Write(pos2.x);
		writer.Write(pos2.y);
		writer.Write(pos2.z);
		
		writer.Write(clientPredictionIndex);

		networkInterface.SendPacketToServer(requestStream);

		string key = PlayerRequestDispatcher.ClientPredictionKeyFromIndex(playerID, clientPredictionIndex);
		clientPredictionIndex++;
		return key;
	}
	/// <summary>
	/// Vertical variant, with kind byte 1. It links two objects by their connection indices, each
	/// sent as a single byte. All three pipe overloads send the database's pipe item type as the
	/// item type.
	/// </summary>
	public string RequestPipeBuild(ulong playerID, int stack, ulong objectA, ulong objectB, int connectionA, int connectionB, v3[] positions) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.PIPE_BUILD);
		
		writer.Write(playerID); // Source

		writer.Write(ItemDatabase.singleton.pipeItem.type);
		
		writer.Write((byte)1); // type = vertical

		writer.Write((byte) stack);

		writer.Write(objectA);

		writer.Write(objectB);

		writer.Write((byte)connectionA);
		writer.Write((byte)connectionB);

		// The count is sent as a short, followed by three floats per point, so a list of 4 points
		// adds 2 + 4×12 = 50 bytes.
		writer.Write((short)positions.Length);

		for (int i = 0; i < positions.Length; i++) {
			writer.Write(positions[i].x);
			writer.Write(positions[i].y);
			writer.Write(positions[i].z);
		}
		
		writer.Write(clientPredictionIndex);

		networkInterface.SendPacketToServer(requestStream);

		string key = PlayerRequestDispatcher.ClientPredictionKeyFromIndex(playerID, clientPredictionIndex);
		clientPredictionIndex++;
		return key;
	}
	/// <summary>
	/// Cap variant, with kind byte 2. It adds a parent ID, a third connection byte, the unlocked
	/// position and the box item's type before the point list.
	/// </summary>
	public string RequestPipeBuild(ulong playerID, int stack, ulong objectA, ulong parentID, int connectionA, int connectionB, int connectionC, v3 unlockedPos, Item boxItem, v3[] positions) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.PIPE_BUILD);
		
		writer.Write(playerID); // Source

		writer.Write(ItemDatabase.singleton.pipeItem.type);

		writer.Write((byte)2); // type = cap

		writer.Write((byte) stack);

		writer.Write(objectA);
		writer.Write(parentID);

		writer.Write((byte)connectionA);
		writer.Write((byte)connectionB);
		writer.Write((byte)connectionC);

		writer.Write(unlockedPos.x);
		writer.Write(unlockedPos.y);
		writer.Write(unlockedPos.z);

		writer.Write(boxItem.type);

		writer.Write((short)positions.Length);

		for (int i = 0; i < positions.Length; i++) {
			writer.Write(positions[i].x);
			writer.Write(positions[i].y);
			writer.Write(positions[i].z);
		}
		
		writer.Write(clientPredictionIndex);

		networkInterface.SendPacketToServer(requestStream);

		string key = PlayerRequestDispatcher.ClientPredictionKeyFromIndex(playerID, clientPredictionIndex);
		clientPredictionIndex++;
		return key;
	}
	/// <summary>
	/// Slanty variant, with kind byte 0. It has only one object, and it sends a float rotation
	/// after the unlocked position and before the box item type.
	/// </summary>
	public string RequestPipeBuild(ulong playerID, int stack, ulong objectA, int connectionA, int connectionB, v3 unlockedPos, float rot, Item boxItem, v3[] positions) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.PIPE_BUILD);
		
		writer.Write(playerID); // Source

		writer.Write(ItemDatabase.singleton.pipeItem.type);

		writer.Write((byte)0); // type = slanty

		writer.Write((byte) stack);

		writer.Write(objectA);

		writer.Write((byte)connectionA);
		writer.Write((byte)connectionB);

		writer.Write(unlockedPos.x);
		writer.Write(unlockedPos.y);
		writer.Write(unlockedPos.z);

		writer.Write(rot);

		writer.Write(boxItem.type);

		writer.Write((short)positions.Length);

		for (int i = 0; i < positions.Length; i++) {
			writer.Write(positions[i].x);
			writer.Write(positions[i].y);
			writer.Write(positions[i].z);
		}
		
		writer.Write(clientPredictionIndex);

		networkInterface.SendPacketToServer(requestStream);

		string key = PlayerRequestDispatcher.ClientPredictionKeyFromIndex(playerID, clientPredictionIndex);
		clientPredictionIndex++;
		return key;
	}
	/// <summary>
	/// Sends only the target block's ID after the source. The layout is the same as RequestDestroy;
	/// only the request code differs.
	/// </summary>
	public void RequestDeparent(ulong playerID, ulong block) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.DEPARENT);
		
		writer.Write(playerID); // Source

		writer.Write(block);

		networkInterface.SendPacketToServer(requestStream);
	}

	public void RequestDestroy(ulong playerID, ulong block) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.DELETE);
		
		writer.Write(playerID); // Source

		writer.Write(block);

		networkInterface.SendPacketToServer(requestStream);
	}
	
	public void RequestEmote(ulong playerID, int emote) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.EMOTE);
		
		writer.Write(playerID); // Source

		writer.Write(emote);

		networkInterface.SendPacketToServer(requestStream);
	}

	/// <summary>
	/// Source and destination are each written as an object ID followed by a stack string. Count
	/// defaults to int.MaxValue and is sent as given.
	/// </summary>
	public void RequestInventoryMove(ulong playerID, ulong src, ulong dest, string srcStack, string destStack="", int count = int.MaxValue) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.TAKE_INVENTORY);
		
		writer.Write(playerID); // Source

		writer.Write(src);
		writer.Write(srcStack);

		writer.Write(dest);
		writer.Write(destStack);

		writer.Write(count);

		networkInterface.SendPacketToServer(requestStream);
	}

	/// <summary>
	/// Uses the same INTERACT code as RequestInteract. Here the item int comes first and is
	/// followed by five zero ints.
	/// </summary>
	public void RequestItemInteract(ulong playerID, ulong obj, int item) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.INTERACT);
		
		writer.Write(playerID); // Source

		writer.Write(obj);

		writer.Write(item);
		
		for (int i=0;i<5;i++)
			writer.Write(0); // 5 extra ints (controls) to allow growth and keep read size consistent

		networkInterface.SendPacketToServer(requestStream);
	}
	
	/// <summary>
	/// Sends the packet count as an int, then each packet's type as an int followed by its val. An
	/// empty list sends only the count 0.
	/// </summary>
	public void RequestDriveSomething(ulong playerID, ulong obj, List<ControlPacket> packets) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.DRIVE_SOMETHING);
		
		writer.Write(playerID); // Source

		writer.Write(obj);

		writer.Write(packets.Count);
		foreach (var packet in packets) {
			writer.Write((int)packet.type);
			writer.Write(packet.val);
		}

		networkInterface.SendPacketToServer(requestStream);
	}
	
	/// <summary>
	/// After the object ID, ten zero ints follow and no item value is sent.
	/// </summary>
	public void RequestInteract(ulong playerID, ulong obj) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.INTERACT);
		
		writer.Write(playerID); // Source

		writer.Write(obj);
		
		for (int i=0;i<10;i++)
			writer.Write((int)0); // 10 extra ints (controls) to allow growth and keep read size consistent

		networkInterface.SendPacketToServer(requestStream);
	}

	/// <summary>
	/// Sends the item's type and the requested count, with no prediction index and no returned key.
	/// </summary>
	public void RequestInventoryBuild(ulong playerID, Item item, int count) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.BUILD_INVENTORY);
		
		writer.Write(playerID); // Source

		writer.Write(item.type);
		writer.Write(count);

		networkInterface.SendPacketToServer(requestStream);
	}

	/// <summary>
	/// The cheat flag is written with the writer's bool overload rather than as an explicit byte.
	/// </summary>
	public void RequestPurchaseResearch(ulong playerID, ResearchNode node, bool cheat) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.PURCHASE_RESEARCH);
		
		writer.Write(playerID); // Source

		writer.Write(node.id);
		writer.Write(cheat);

		networkInterface.SendPacketToServer(requestStream);
	}

	public void RequestDebug(ulong playerID, ulong target) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.REQUEST_DEBUG);
		
		writer.Write(playerID); // Source

		writer.Write(target); 
		
		networkInterface.SendPacketToServer(requestStream);
	}

	/// <summary>
	/// Sends a single int type after the source and names no target object.
	/// </summary>
	public void RequestTracking(ulong playerID, int type) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.TRACK_OBJ);
		
		writer.Write(playerID); // Source

		writer.Write(type);
		
		networkInterface.SendPacketToServer(requestStream);
	}

	/// <summary>
	/// Identifies the research only by the node's id, which is written the same way as in
	/// RequestPurchaseResearch.
	/// </summary>
	public void RequestChangeResearch(ulong playerID, ResearchNode research) {
		var writer = new PettingWriter(requestStream, true);
		
		writer.Write((byte) Request.CHANGE_RESEARCH);
		
		writer.Write(playerID); // Source
		writer.Write(research.id);
		
		networkInterface.SendPacketToServer(requestStream);
	}

	private INetworkInterface networkInterface;
	/// <summary>
	/// Created once in Inject and reused for every outgoing packet instead of allocating a stream
	/// per request.
	/// </summary>
	private MemoryStream requestStream;
}
