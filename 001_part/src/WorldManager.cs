/*
 * Holds the server's live world: every free object is kept by ID in one map and in per-sector
 * lists, where a sector is a 100-unit square in x and z. Client commands come in through
 * PlayerRequest. They change inventories, or they build objects through AddNewFreeObject and
 * AddFreeObject, which create the object, register it and tell the optional network controller.
 * Update runs once a frame: it updates requesters, saves on an interval, culls sectors far from
 * players, and loads at most one terrain sector that finished generating on the thread pool. Tick
 * runs the tick requesters and tutorial progress. The constructor runs first, then Setup to create
 * the maps, then LoadSave to set the save, which most methods read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Mathematics;
using Zenject;
using System.Threading;
using System.Diagnostics;

/// <summary>
/// Passes itself as the manager of every terrain generation job queued in LoadSector.
/// </summary>
public class WorldManager : IJobManager
{
	private WorldObjectFactory worldObjectFactory;
	private WorldController controller;
	public Settings settings;
	
	/// <summary>
	/// Maps a terrain job index to whether it has finished. The object also serves as the lock for
	/// all generation bookkeeping shared with worker threads: this map, sectorDictionary,
	/// generatingPositions and sectorsToLoad.
	/// </summary>
	private Dictionary<int, bool> completionDictionary = new Dictionary<int, bool>();
	/// <summary>
	/// Maps a terrain job index to the sector info that job fills in. Update reads it back once the
	/// job index appears in sectorsToLoad.
	/// </summary>
	private Dictionary<int, PlayerSave.SectorInfo> sectorDictionary = new Dictionary<int, PlayerSave.SectorInfo>();
	/// <summary>
	/// Sector index to the free objects whose position falls in that sector. Lookups by area use
	/// it, and so do saving and culling; accesses from this class lock on the dictionary itself.
	/// </summary>
	private Dictionary<Vector2i, List<FreeObject>> freeSectorDictionaries;
	/// <summary>
	/// Object ID to live object. Objects are added before OnBuild runs and removed last in
	/// DestroyFreeObject.
	/// </summary>
	private Dictionary<ulong, WorldObject> universalDictionary;
	/// <summary>
	/// Player objects added through AddPlayer, keyed by object ID. Nothing shown removes an entry,
	/// so it also holds players who were added earlier.
	/// </summary>
	private Dictionary<ulong, Player> players;
	/// <summary>
	/// String forms of sector positions whose generation is queued but not yet loaded.
	/// SectorGenerated counts these as already generated, so a sector is not queued twice.
	/// </summary>
	private List<string> generatingPositions = new List<string>();
	/// <summary>
	/// FIFO of finished job indices, filled by SetJobComplete and drained one per Update call.
	/// </summary>
	private List<int> sectorsToLoad = new List<int>();
	private PlayerSave save;

	/// <summary>
	/// Taken by SetDirty, DoSectorCleanse, SetJobComplete and SectorLoaded around access to shared
	/// save and network state.
	/// </summary>
	public object saveLock = new object();
	
	/// <summary>
	/// Scratch storage reused by each LoadSectorFromInfo call, cleared at its start. It maps the
	/// IDs found in generated sector data to the IDs allocated for the live objects.
	/// </summary>
	private Dictionary<ulong, ulong> remappingDict = new Dictionary<ulong, ulong>();
	private List<Pipe> pipeList = new List<Pipe>();
	private List<ITickRequester> tickRequesters = new List<ITickRequester>();
	private List<IUpdateRequester> updateRequesters = new List<IUpdateRequester>();
	
	/// <summary>
	/// Counts Tick calls; the tutorial search runs when it is a multiple of 5.
	/// </summary>
	public int tick;
	/// <summary>
	/// Game time from the latest Update call; Save and the cull timer compare against it.
	/// </summary>
	public float time;
	public System.Random random;

	public LineSegmentManager lines;

	/// <summary>
	/// A source stack ID with this prefix, followed by an invariant-culture integer, picks the
	/// first stack of that item type instead of naming a stack by ID.
	/// </summary>
	public const string inventoryItemMovePrefix = "item_";

	private string saveName;

	public PlayerSave GetSave()
	{
		return save;
	}
	
	/// <summary>
	/// Zenject injects the controller as optional. When it is null, each network call in this class
	/// is skipped, so the world still simulates without one.
	/// </summary>
	[Inject]
	public WorldManager(Settings settings, WorldObjectFactory worldObjectFactory, [InjectOptional] WorldController controller)
	{
		this.worldObjectFactory = worldObjectFactory;
		this.controller = controller;
		this.settings = settings;
	}
	
	/// <summary>
	/// Must run before any object is added or looked up: until it does, the ID map, the sector map,
	/// the player map and the random source are null.
	/// </summary>
	public void Setup()
	{
		random = new System.Random();
		freeSectorDictionaries = new Dictionary<Vector2i, List<FreeObject>>();
		universalDictionary = new Dictionary<ulong, WorldObject>();
		players = new Dictionary<ulong, Player>();
		lines = new LineSegmentManager();
		PetBrain.SetupTypeCache();
	}
	
	[Serializable]
	public class Settings
	{
		/// <summary>
		/// Sectors within this Manhattan distance plus one of any client's first player survive
		/// DoSectorCleanse.
		/// </summary>
		public int clientSectorUpdateDistance;
	}
	
	//Individual request from client
	public enum PlayerCommand
	{
		/// <summary>
		/// Each request's first byte is cast straight to this enum, so member order is part of the
		/// wire format. NewPlayer and PlayerBuildPipe-style gaps with no case in PlayerRequest are
		/// ignored there.
		/// </summary>
		NewPlayer,
		PlayerMove,
		PlayerInv,
		PlayerBuild,
		PlayerRequestSave,
		PlayerBuildPipe,
		PlayerDeparent,
		PlayerDestroy,
		PlayerEmote,
		PlayerBuildFence,
		PlayerInteract,
		PlayerDriveSomething,
		PlayerSetCosmetic,
		PlayerRequestDebug,
		PlayerInventoryBuild,
		PlayerPurchaseResearch,
		PlayerBuildOnStack,
		PlayerSetTracking,
		PlayerChangeUpgrade,
		PlayerChangeResearch,
	}
	
	/// <summary>
	/// Bit values that a PlayerBuild request's flags byte is masked against; a flags value of 3
	/// sets both bits.
	/// </summary>
	public enum RemoteBuildFlags
	{
		DoNotSave = 1,
		Parent = 2,
	}
	
	/// <summary>
	/// Returns null for an unknown ID.
	/// </summary>
	public WorldObject GetWorldObject(ulong id)
	{
		universalDictionary.TryGetValue(id, out var ret);
		return ret;
	}
	
	/// <summary>
	/// The controller queues the object for its subscribers; this holds saveLock during the call so
	/// it never overlaps a culling pass or a job completion.
	/// </summary>
	public void SetDirty(WorldObject dirty)
	{
		lock (saveLock)
		{
			if (controller != null)
			{
				//send it out to the network
				controller.AddNewToSubscriptions(dirty);
			}
		}
	}
	
	//Utility functions
	public ulong AddPlayer(string clientID, int localPlayerID)
	{
		// A client's record is found by client ID, so a returning client gets the same player
		// objects back by local index. An unknown client gets a new, empty record that is stored
		// in the save.
		PlayerSave.ClientInfo storedPlayer = save.previousClients.FirstOrDefault(c => c.clientID == clientID);
		if (storedPlayer == null)
		{
			storedPlayer = new PlayerSave.ClientInfo();
			storedPlayer.clientID = clientID;
			storedPlayer.playerIDs = new List<ulong>();
			save.previousClients.Add(storedPlayer);
		}

		// Creates players until the index exists. For example, localPlayerID 2 on a record with no
		// IDs creates three players, at indices 0, 1 and 2.
		while (localPlayerID >= storedPlayer.playerIDs.Count)
		{
			ulong newID = NewPlayer(localPlayerID, clientID);
			storedPlayer.playerIDs.Add(newID);
		}

		ulong id = storedPlayer.playerIDs[localPlayerID];
		Player newPlayer = (Player) this.GetWorldObject(id);
		// The ID is stored but no live object has it, so a fresh player takes over that slot.
		if (newPlayer == null)
		{
			//Stored player object is missing
			ulong newID = NewPlayer(localPlayerID, clientID);
			storedPlayer.playerIDs[localPlayerID] = newID;
			id = newID;
			newPlayer = (Player) this.GetWorldObject(id);
		}

		// Registers or re-registers the player as connected under the current client ID, so
		// PlayerRequest will accept commands for it.
		players[id] = newPlayer;
		players[id].connected = true;
		players[id].networkID = clientID; // ensure the network id is set properly
		return id;
	}

	/// <summary>
	/// Takes the ID from the save's object counter and builds the player through AddFreeObject with
	/// that ID. Because a player-item object is created, the cast to Player assumes that item's
	/// factory output.
	/// </summary>
	private ulong NewPlayer(int localPlayerID, string clientID)
	{
		ulong newID = save.objectIDCounter;
		save.objectIDCounter++;
		PlayerSave.FreeObjectInfo newPlayerInfo = new PlayerSave.FreeObjectInfo();
		newPlayerInfo.id = newID;
		newPlayerInfo.item = ItemDatabase.singleton.playerItem.type;
		// Spawns at x 10, z -20, three units above the terrain height sampled there.
		newPlayerInfo.pos = new v3(10, TetraConstruct.HeightFuncSafe(new v3(10, 0, -20)) + 3, -20);
		newPlayerInfo.rot = new quat(0, 0, 0, 1);
		Player newPlayer = (Player) this.AddFreeObject(newPlayerInfo, true);
		newPlayer.playerID = localPlayerID;
		newPlayer.networkID = clientID;

		UniverseGenerationParameters uParams = ItemDatabase.singleton.standardUniverseGenerationParameters;
		Inventory playerInventory = newPlayer.GetInventory();

		// startingItems and startingItemCounts are read as parallel arrays at the same index, so
		// the counts array must be at least as long.
		for (int i = 0; i < uParams.startingItems.Length; i++)
		{
			playerInventory.PushItem(uParams.startingItems[i], uParams.startingItemCounts[i], true);
		}

		return newID;
	}
	
	/// <summary>
	/// Reads one client command from the reader: an opcode byte, the sending player's ID, then a
	/// payload whose layout depends on the opcode. The read order in each case must match what the
	/// client writes. Commands naming an unknown player are dropped before any payload is read.
	/// </summary>
	public void PlayerRequest(PettingReader request)
	{
		PlayerCommand opcode = (PlayerCommand) request.ReadByte();
		ulong playerID = request.ReadUInt64();
		// Only players registered through AddPlayer can issue commands; others are logged and
		// ignored.
		if (!players.TryGetValue(playerID, out Player requester))
		{
			Console.WriteLine("Player " + playerID + " missing");
			return;
		}
		switch (opcode)
		{
			case PlayerCommand.PlayerMove:
			{
				v3 pos = (v3) request.ReadVector3();
				requester.SetPos(pos, false, false);
				quat rot = new quat(request.ReadQuaternion());
				requester.SetRot(rot, false);
				float speed = request.ReadSingle();
				requester.SetSpeed(speed);
				break;
			}
			case PlayerCommand.PlayerInv:
			{
				// Payload layout: source object ID, source stack ID, destination object ID,
				// destination stack ID, then the requested count. Every early break below leaves
				// the inventories unchanged.
				ulong sourceID = request.ReadUInt64();
				string sourceStackID = request.ReadString();
				ulong destID = request.ReadUInt64();
				string destStackID = request.ReadString();
				int moveCount = request.ReadInt32();
				Console.WriteLine($"[PLAYER] Manual inventory move: {moveCount} [{sourceID}, {sourceStackID}] > [{destID}, {destStackID}]");

				Inventory sourceInventory = null;
				if (universalDictionary.TryGetValue(sourceID, out var sourceObject)) {
					IInventoryHolder sourceHolder = sourceObject as IInventoryHolder;
					if (sourceHolder != null) {
						sourceInventory = sourceHolder.GetInventory();
					}
				}
				if (sourceInventory == null || string.IsNullOrEmpty(sourceStackID)) {
					break;
				}

				ItemStack sourceStack = null;
				// For example, "item_" followed by an item type number selects the first stack
				// whose item is set and has that type. A suffix that does not parse aborts the
				// move.
				if (sourceStackID.StartsWith(inventoryItemMovePrefix)) {
					if (!int.TryParse(sourceStackID.Substring(inventoryItemMovePrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int itemType)) {
						break;
					}
					foreach (ItemStack stack in sourceInventory) {
						if (stack.item.set && stack.item.item.type == itemType) {
							sourceStack = stack;
							break;
						}
					}
				} else {
					sourceStack = sourceInventory.StackFromID(sourceStackID);
				}
				if (sourceStack == null) {
					break;
				}

				Inventory destInventory = null;
				if (universalDictionary.TryGetValue(destID, out var destObject)) {
					IInventoryHolder destHolder = destObject as IInventoryHolder;
					if (destHolder != null) {
						destInventory = destHolder.GetInventory();
					}
				}
				if (destInventory == null) {
					break;
				}

				ItemStack destStack = null;
				if (!string.IsNullOrEmpty(destStackID)) {
					destStack = destInventory.StackFromID(destStackID);
				}
				// Dropping onto a named stack either merges into it or, when merging fails, swaps
				// the two stacks. The requested count is not used on this path.
				if (destStack != null) {
					if (!sourceStack.MergeStacks(destStack, false)) {
						sourceStack.SwapStacks(destStack);
					}
					break;
				}

				// The amount moved is the smaller of the request and the stack size, then cut to
				// what the destination accepts. For example, a request of 10 against a stack of 6,
				// where the destination accepts 4, moves 4 and leaves 2.
				int moveAmount = math.min(moveCount, sourceStack.Count());
				int accepted = destInventory.AcceptingItem(sourceStack.Peek(), moveAmount, false);
				destInventory.PushItem(sourceStack.Peek(), accepted, false);
				sourceStack.Pop(accepted, true);
				break;
			}
			case PlayerCommand.PlayerEmote: {
				int emote = request.ReadInt32();
				requester.QueueEmote((Player.Emote) emote);
				break;
			}
			case PlayerCommand.PlayerDeparent: {
				ulong childID = request.ReadUInt64();
				if (!universalDictionary.TryGetValue(childID, out var child)) {
					break;
				}
				FreeObject childFree = child as FreeObject;
				// Only the player the child is parented to can detach it.
				if (!childFree.hasParent || childFree.parentID != playerID) {
					break;
				}
				childFree.Deparent();
				v3 landingPos = childFree.GetPos();
				// Drops the detached object to the terrain height beneath its current x and z.
				landingPos.y = TetraConstruct.HeightFuncSafe(landingPos);
				childFree.SetNewLaunch(landingPos);
				break;
			}
			case PlayerCommand.PlayerRequestSave: {
				ulong objID = request.ReadUInt64();
				if (universalDictionary.TryGetValue(objID, out var target)) {
					(target as FreeObject).doNotSave = false;
				}
				break;
			}
			case PlayerCommand.PlayerDestroy: {
				ulong targetID = request.ReadUInt64();
				// Player objects are never destroyed through this command. Other free objects are
				// destroyed with the requester as the deleter, so their inventory and any refund
				// go to that player.
				if (universalDictionary.TryGetValue(targetID, out var target)) {
					if (target is Player) {
						Console.WriteLine("[MANAGER] Malicious PlayerDestroy request: trying to destroy another player");
						Console.WriteLine("TargetID: " + targetID + "\tType: " + target.item.displayName + "\tPlayer: " + playerID);
						break;
					}
					if (target is FreeObject) {
						DestroyFreeObject(target as FreeObject, playerID, false);
						Console.WriteLine("[MANAGER] Player destroy object: " + targetID + "\tPlayer: " + playerID);
						break;
					}
					Console.WriteLine("[MANAGER] Spooky PlayerDestroy request: trying to destroy something that isn't a free object or a gridmember");
					Console.WriteLine("TargetID: " + targetID + "\tType: " + target.item.displayName + "\tPlayer: " + playerID);
					break;
				}
				Console.WriteLine("[MANAGER] Player destroy request on nonexistant object, ID:" + targetID + "\tPlayer: " + playerID);
				break;
			}
			// Builds a pipe between two movement nodes. Mode 0 places a new end object on the
			// ground, mode 1 joins two existing objects, and any other mode stacks a new end
			// object on a crate. Each mode reads a different payload before the shared point list
			// and prediction index.
			case PlayerCommand.PlayerBuildPipe: {
				int pipeType = request.ReadInt32();
				byte buildMode = request.ReadByte();
				ulong startID = 0;
				ulong endID = 0;
				ulong stackParentID = 0;
				int startIndex, endIndex;
				int stackIndex = 0;
				v3 endPos = v3.up;
				float endRotation = 0f;
				Item endItem = null;
				int pipeStack;
				// Modes 0 and 2 take one of the end item from the requester's inventory; if they
				// have none, the request ends there.
				if (buildMode == 0) {
					//pipe to a new object placed on the ground
					pipeStack = request.ReadByte();
					startID = request.ReadUInt64();
					startIndex = request.ReadByte();
					endIndex = request.ReadByte();
					endPos.x = request.ReadSingle();
					endPos.y = request.ReadSingle();
					endPos.z = request.ReadSingle();
					endRotation = request.ReadSingle();
					endItem = ItemDatabase.singleton.ItemFromType(request.ReadInt32());
					if (requester.GetInventory().ItemCount(endItem.inventoryItem) < 1) {
						Console.WriteLine("Bad pipe build: player doesn't have enough of pipe item");
						break;
					}
					requester.GetInventory().PopItem(endItem.inventoryItem, 1);
				} else if (buildMode == 1) {
					//pipe between two existing objects
					pipeStack = request.ReadByte();
					startID = request.ReadUInt64();
					endID = request.ReadUInt64();
					startIndex = request.ReadByte();
					endIndex = request.ReadByte();
				} else {
					//pipe to a new object stacked on a crate
					pipeStack = request.ReadByte();
					startID = request.ReadUInt64();
					stackParentID = request.ReadUInt64();
					startIndex = request.ReadByte();
					endIndex = request.ReadByte();
					stackIndex = request.ReadByte();
					endPos.x = request.ReadSingle();
					endPos.y = request.ReadSingle();
					endPos.z = request.ReadSingle();
					endItem = ItemDatabase.singleton.ItemFromType(request.ReadInt32());
					if (requester.GetInventory().ItemCount(endItem.inventoryItem) < 1) {
						Console.WriteLine("Bad pipe build: player doesn't have enough of pipe item");
						break;
					}
					requester.GetInventory().PopItem(endItem.inventoryItem, 1);
				}

				// A 16-bit count followed by that many x, y, z float triples gives the pipe's
				// path.
				short pointCount = request.ReadInt16();
				v3[] points = new v3[pointCount];
				for (int i = 0; i < pointCount; i++) {
					float x = request.ReadSingle();
					float y = request.ReadSingle();
					float z = request.ReadSingle();
					points[i] = new v3(x, y, z);
				}

				int predictionIndex = request.ReadInt32();
				// One prediction index names two objects, so the suffix "A" goes to the pipe and
				// "B" to the end object, keeping their keys apart.
				string predictionKey = WorldController.ClientPredictionKeyFromIndex(playerID, predictionIndex);

				if (buildMode == 0) {
					Dictionary<string, object> endDictionary = new Dictionary<string, object>();
					endDictionary["cl_p"] = predictionKey + "B";
					NoiseSample sample = TetraConstruct.HeightFuncSafeFull(endPos);
					// The cross product works out to (-dx, 1, -dy), with dx and dy the sample's
					// derivative components. Flat ground, with a derivative of (0, 0), gives
					// straight up, so the align rotation is identity and only the yaw about up
					// remains.
					v3 normal = v3.cross(new v3(1f, sample.derivative.x, 0f), new v3(0f, -sample.derivative.y, -1f));
					UnityEngine.Quaternion align = UnityEngine.Quaternion.FromToRotation((UnityEngine.Vector3) v3.up, (UnityEngine.Vector3) normal);
					endID = AddNewFreeObject(endItem.type, endPos, new quat(align) * quat.AngleAxis(endRotation, v3.up), endDictionary).GetID();
				} else if (buildMode == 2) {
					// The stacked object sits one level above the crate, as crateStack shows, and
					// copies its rotation. The crate then monitors it at the chosen stack index,
					// with -1 as the other side's index.
					FreeMovementNode stackParent = GetWorldObject(stackParentID) as FreeMovementNode;
					Crate crate = stackParent as Crate;
					if (crate == null) {
						Console.WriteLine("[MANAGER] Bad pipe build: missing stack parent");
						break;
					}
					if (crate.IndexConnected(stackIndex)) {
						Console.WriteLine("[MANAGER] Bad pipe build: box already has connection on top");
						break;
					}
					Dictionary<string, object> stackDictionary = new Dictionary<string, object>();
					stackDictionary["cl_p"] = predictionKey + "B";
					stackDictionary["crateStack"] = crate.GetStack() + 1;
					quat crateRotation = stackParent.GetRotation();
					FreeObject stacked = AddNewFreeObject(endItem.type, endPos, crateRotation, stackDictionary);
					crate.AddConnectionMonitor(stackIndex, -1, stacked.GetID());
					endID = stacked.GetID();
				}

				FreeMovementNode startNode = GetWorldObject(startID) as FreeMovementNode;
				FreeMovementNode endNode = GetWorldObject(endID) as FreeMovementNode;
				if (startNode == null) {
					Console.WriteLine("[MANAGER] Bad pipe build: non-existent start connection");
					break;
				}
				if (endNode == null) {
					Console.WriteLine("[MANAGER] Bad pipe build: non-existent end connection");
					break;
				}
				// Neither connection index may already be in use, and the item pair must pass
				// ValidConnection.
				if (startNode.IndexConnected(startIndex) || endNode.IndexConnected(endIndex)) {
					Console.WriteLine("[MANAGER] Bad pipe build: indices already connected");
					break;
				}
				if (!FreeMovementNode.ValidConnection(startNode.item, startIndex, endNode.item, endIndex, false)) {
					Console.WriteLine("[MANAGER] Bad pipe build: invalid connection");
					break;
				}

				InputOutputCollider.InputOutput startType = startNode.item.movementNode_connections[startIndex];
				InputOutputCollider.InputOutput endType = endNode.item.movementNode_connections[endIndex];
				// Pipes are stored running from an output to an input. If the start is an input or
				// the end an output, the points, IDs, indices and nodes are all swapped, so side A
				// is always the output.
				if (startType == InputOutputCollider.InputOutput.Input || endType == InputOutputCollider.InputOutput.Output) {
					//pipes always run from an output to an input
					Console.WriteLine("flip");
					Array.Reverse(points);
					ulong tempID = startID;
					startID = endID;
					endID = tempID;
					int tempIndex = startIndex;
					startIndex = endIndex;
					endIndex = tempIndex;
					FreeMovementNode tempNode = startNode;
					startNode = endNode;
					endNode = tempNode;
				}

				// Pipe objects read these keys in OnBuild; LoadSectorFromInfo later reads objectA,
				// objectB, connectionA and connectionB back from the same kind of pipe.
				Dictionary<string, object> pipeDictionary = new Dictionary<string, object>();
				pipeDictionary["pipe_positions"] = points.ToArray();
				pipeDictionary["pipe_sideA"] = startID;
				pipeDictionary["pipe_sideB"] = endID;
				pipeDictionary["pipe_connectionA"] = startIndex;
				pipeDictionary["pipe_connectionB"] = endIndex;
				pipeDictionary["cl_p"] = predictionKey + "A";
				pipeDictionary["Pi_stack"] = pipeStack;
				FreeMovementNode pipe = AddNewFreeObject(pipeType, startNode.GetPos(), quat.identity, pipeDictionary) as FreeMovementNode;
				// Wiring convention, shared with LoadSectorFromInfo: pipe index 1 connects to the
				// end node and index 0 monitors the start node. The start node connects to pipe
				// index 0 and the end node monitors pipe index 1.
				pipe.AddConnection(1, endIndex, endID);
				pipe.AddConnectionMonitor(0, startIndex, startID);
				startNode.AddConnection(startIndex, 0, pipe.GetID());
				endNode.AddConnectionMonitor(endIndex, 1, pipe.GetID());
				break;
			}
			// Payload: item type, start and end points, then the prediction index. The prediction
			// index is read before the inventory check, so a rejected request is still fully
			// consumed.
			case PlayerCommand.PlayerBuildFence: {
				int fenceType = request.ReadInt32();
				v3 fenceStart = v3.up;
				fenceStart.x = request.ReadSingle();
				fenceStart.y = request.ReadSingle();
				fenceStart.z = request.ReadSingle();
				v3 fenceEnd = v3.up;
				fenceEnd.x = request.ReadSingle();
				fenceEnd.y = request.ReadSingle();
				fenceEnd.z = request.ReadSingle();
				Dictionary<string, object> fenceDictionary = BuildObjectDictionaryFromPredictionKey(playerID, request.ReadInt32());
				Item fenceItem = ItemDatabase.singleton.ItemFromType(fenceType);
				if (requester.GetInventory().ItemCount(fenceItem.inventoryItem) <= 0) {
					break;
				}
				requester.GetInventory().PopItem(fenceItem.inventoryItem, 1);
				Item placedItem = fenceItem;
				// Some items place a different item when built by hand; the inventory item spent
				// is still the original.
				if (fenceItem.manualBuildItem != null) {
					placedItem = fenceItem.manualBuildItem;
				}
				fenceDictionary["fence_start"] = fenceStart;
				fenceDictionary["fence_end"] = fenceEnd;
				UnityEngine.Quaternion fenceRotation = UnityEngine.Quaternion.identity;
				AddNewFreeObject(placedItem.type, fenceStart, new quat(fenceRotation), fenceDictionary).builtByPlayer = true;
				break;
			}
			// Payload: item type, position, yaw, flags byte, an optional parent ID when the Parent
			// bit is set, then the prediction index read after the inventory check.
			case PlayerCommand.PlayerBuild: {
				int buildType = request.ReadInt32();
				v3 buildPos = v3.up;
				float buildRotation = 0f;
				buildPos.x = request.ReadSingle();
				buildPos.y = request.ReadSingle();
				buildPos.z = request.ReadSingle();
				buildRotation = request.ReadSingle();
				byte flags = request.ReadByte();
				bool doNotSave = (flags & (int) RemoteBuildFlags.DoNotSave) != 0;
				ulong parentID = 0;
				if ((flags & (int) RemoteBuildFlags.Parent) != 0) {
					parentID = request.ReadUInt64();
				}
				Item buildItem = ItemDatabase.singleton.ItemFromType(buildType);
				if (requester.GetInventory().ItemCount(buildItem.inventoryItem) <= 0) {
					break;
				}
				requester.GetInventory().PopItem(buildItem.inventoryItem, 1);
				Item placedItem = buildItem;
				if (buildItem.manualBuildItem != null) {
					placedItem = buildItem.manualBuildItem;
				}
				Dictionary<string, object> buildDictionary = BuildObjectDictionaryFromPredictionKey(playerID, request.ReadInt32());
				// The object is tilted to the terrain normal at the build position and then yawed
				// about up, the same way as the mode 0 pipe end.
				NoiseSample sample = TetraConstruct.HeightFuncSafeFull(buildPos);
				v3 normal = v3.cross(new v3(1f, sample.derivative.x, 0f), new v3(0f, -sample.derivative.y, -1f));
				UnityEngine.Quaternion align = UnityEngine.Quaternion.FromToRotation((UnityEngine.Vector3) v3.up, (UnityEngine.Vector3) normal);
				FreeObject built = AddNewFreeObject(placedItem.type, buildPos, new quat(align) * quat.AngleAxis(buildRotation, v3.up), buildDictionary);
				built.builtByPlayer = true;
				// A parent ID of 0 means no parent, since that value is only set when the Parent
				// flag is present.
				if (parentID != 0) {
					built.SetConnected(parentID, true);
				}
				built.doNotSave = doNotSave;
				break;
			}
			// Places an object on a crate's stack slot. Checks run in this order: the parent
			// exists, the slot is free, the player holds the item.
			case PlayerCommand.PlayerBuildOnStack: {
				int stackType = request.ReadInt32();
				v3 stackPos = v3.up;
				float stackRotation = 0f;
				stackPos.x = request.ReadSingle();
				stackPos.y = request.ReadSingle();
				stackPos.z = request.ReadSingle();
				stackRotation = request.ReadSingle();
				ulong parentID = request.ReadUInt64();
				byte stackIndex = request.ReadByte();
				Crate parentCrate = GetWorldObject(parentID) as Crate;
				if (parentCrate == null) {
					Console.WriteLine("[MANAGER] Invalid stack build: missing parent");
					break;
				}
				if (parentCrate.IndexConnected(stackIndex)) {
					Console.WriteLine("[MANAGER] Invalid stack build: stack already connected\nTarget " + parentID + "\nIndex " + stackIndex + "\nPlayer " + playerID);
					break;
				}
				Item stackItem = ItemDatabase.singleton.ItemFromType(stackType);
				if (requester.GetInventory().ItemCount(stackItem.inventoryItem) <= 0) {
					break;
				}
				requester.GetInventory().PopItem(stackItem.inventoryItem, 1);
				Item placedItem = stackItem;
				if (stackItem.manualBuildItem != null) {
					placedItem = stackItem.manualBuildItem;
				}
				Dictionary<string, object> stackDictionary = BuildObjectDictionaryFromPredictionKey(playerID, request.ReadInt32());
				stackDictionary["crateStack"] = parentCrate.GetStack() + 1;
				// The rotation is the crate's rotation followed by the client's yaw, so stacked
				// objects line up with their crate.
				FreeObject stacked = AddNewFreeObject(placedItem.type, stackPos, parentCrate.GetRotation() * quat.AngleAxis(stackRotation, v3.up), stackDictionary);
				stacked.builtByPlayer = true;
				parentCrate.AddConnectionMonitor(stackIndex, -1, stacked.GetID());
				break;
			}
			case PlayerCommand.PlayerInventoryBuild: {
				int type = request.ReadInt32();
				int count = request.ReadInt32();
				Item item = ItemDatabase.singleton.ItemFromType(type);
				requester.BuildItem(item, count);
				break;
			}
			// Only one debug target exists for all players; Update clears it when the object is
			// gone, deleted or has no subscription.
			case PlayerCommand.PlayerRequestDebug: {
				debugTarget = request.ReadUInt64();
				break;
			}
			case PlayerCommand.PlayerInteract: {
				ulong objID = request.ReadUInt64();
				if (universalDictionary.TryGetValue(objID, out var target)) {
					IInteractable interactable = target as IInteractable;
					if (interactable != null) {
						// The reader is handed on, so the interactable reads its own payload from
						// what remains.
						interactable.Interact(playerID, request);
					}
				}
				break;
			}
			case PlayerCommand.PlayerDriveSomething: {
				ulong objID = request.ReadUInt64();
				if (universalDictionary.TryGetValue(objID, out var target)) {
					IDrivable driveTarget = target as IDrivable;
					// The control list is always read in full, as an int type and a float value
					// per entry, even when the target is not drivable.
					int commands = request.ReadInt32();
					List<ControlPacket> packets = new List<ControlPacket>();
					for (int i = 0; i < commands; i++) {
						ControlPacket packet;
						packet.type = (ControlType) request.ReadInt32();
						packet.val = request.ReadSingle();
						packets.Add(packet);
					}

					if (driveTarget != null) {
						driveTarget.Drive(playerID, packets);
					}
				}
				break;
			}
			case PlayerCommand.PlayerSetCosmetic: {
				int itemType = request.ReadInt32();
				Item cosmeticItem = ItemDatabase.singleton.ItemFromType(itemType);
				// The cosmetic applies only when its item exists and its required research is
				// done.
				if (cosmeticItem == null || !save.Researched(cosmeticItem.requiredResearch)) {
					break;
				}
				requester.SetCosmetic(cosmeticItem.type);
				break;
			}
			case PlayerCommand.PlayerSetTracking: {
				int itemType = request.ReadInt32();
				requester.SetTracking(itemType);
				break;
			}
			// Already-researched nodes are skipped. When the free flag read from the payload is
			// true, the affordability check and the cost are both skipped. Otherwise each build
			// item's requirement is popped from the save's shared exported-items inventory rather
			// than from the player.
			case PlayerCommand.PlayerPurchaseResearch: {
				int researchType = request.ReadInt32();
				ResearchNode research = ItemDatabase.singleton.ResearchSearch(researchType);
				if (research == null || save.Researched(research)) {
					break;
				}
				bool free = request.ReadBoolean();
				if (!(save.HasEnoughForResearchPuchase(research) || free)) {
					break;
				}
				if (!free) {
					for (int i = 0; i < research.buildItems.Length; i++) {
						int cost = research.buildRequirements[i];
						save.exportedItemsInventory.PopItem(research.buildItems[i].inventoryItem, cost);
					}
				}
				save.GiveResearch(research);
				if (research.giveItemOnPurchase == null) {
					break;
				}
				// Each listed reward item goes out once to every player in the player map.
				for (int i = 0; i < research.giveItemOnPurchase.Length; i++) {
					GiveItemToAllPlayers(research.giveItemOnPurchase[i].inventoryItem, 1);
				}
				break;
			}
			case PlayerCommand.PlayerChangeUpgrade: {
				int upgradeItemType = request.ReadInt32();
				PlayerUpgrade upgrade = ItemDatabase.singleton.PlayerUpgradeSearch(upgradeItemType);
				if (upgrade == null) {
					break;
				}
				// Any nonzero byte adds the upgrade; zero removes it.
				byte active = request.ReadByte();
				if (active > 0)
					requester.AddUpgrade(upgrade);
				else
					requester.RemoveUpgrade(upgrade);
				break;
			}
			case PlayerCommand.PlayerChangeResearch: {
				int researchType = request.ReadInt32();
				ResearchNode research = ItemDatabase.singleton.ResearchSearch(researchType);
				if (research != null) {
					save.SetCurrentResearchTarget(research);
				}
				break;
			}
		}
	}
	
	/// <summary>
	/// Wraps the client prediction key for a player and index in a new node dictionary under
	/// "cl_p", the key that build paths pass into OnBuild.
	/// </summary>
	private Dictionary<string, object> BuildObjectDictionaryFromPredictionKey(ulong playerID, int predictionIndex)
	{
		string clientPredictionKey = WorldController.ClientPredictionKeyFromIndex(playerID, predictionIndex);
		Dictionary<string, object> objectDictionary = new Dictionary<string, object>();
		objectDictionary["cl_p"] = clientPredictionKey;
		return objectDictionary;
	}

	/// <summary>
	/// Does nothing unless both IDs resolve to inventory holders.
	/// </summary>
	public void InventoryPush(ulong source, ulong dest)
	{
		WorldObject s = GetWorldObject(source);
		WorldObject d = GetWorldObject(dest);
		IInventoryHolder sHolder = s as IInventoryHolder;
		IInventoryHolder dHolder = d as IInventoryHolder;
		if (sHolder != null && dHolder != null) {
			sHolder.GetInventory().PushToInventory(dHolder.GetInventory());
		}
	}

	public void GiveItemToAllPlayers(InventoryItem item, int count)
	{
		foreach (var p in players)
		{
			p.Value.GetInventory().PushItem(item, count, true);
		}
	}

	/// <summary>
	/// Rebuilds every saved free object without marking them dirty. Every OnLoaded call is held
	/// back until all objects exist, so an object that looks up another by ID during OnLoaded can
	/// find it. Entries that fail to build come back null and are skipped.
	/// </summary>
	public void LoadSave(PlayerSave save, string saveName)
	{
		this.save = save;
		this.saveName = saveName;
		FreeObject[] newObjects = new FreeObject[save.freeObjects.Count];
		int i = 0;
		foreach (var kvp in save.freeObjects)
		{
			newObjects[i] = AddFreeObject(kvp.Value, false, true);
			i++;
		}

		for (i = 0; i < newObjects.Length; i++)
		{
			if (newObjects[i] != null) {
				newObjects[i].OnLoaded();
			}
		}

		// Restores an active tutorial only if the stored key parses as an integer; the empty
		// string Tick writes on completion does not, so nothing is restored.
		if (int.TryParse(save.GetKey("tutorialIndex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tutorialIndex))
		{
			currentTutorial = ItemDatabase.singleton.TutorialSearch(tutorialIndex);
		}
	}

	/// <summary>
	/// Rebuilds the save's free-object table from the live sector lists, skipping doNotSave
	/// objects, then writes the save under the stored name. It reports each phase's duration in
	/// seconds, so 1500 ms comes out as 1.5. Setting lastSaved first restarts the autosave interval
	/// checked in Update.
	/// </summary>
	public void Save(out float dictionaryWriteTime, out float fileSerializeTime)
	{
		lastSaved = time;
		int savedItems = 0;

		// The stopwatch is shared and not owned here, so it is stopped and reset before each phase
		// is timed.
		Stopwatch s = Overlord.main.timingStopwatch;
		s.Stop();
		s.Reset();
		s.Start();

		// Cleared first, so objects destroyed since the last save drop out of the table.
		save.freeObjects.Clear();
		foreach (var kvp in freeSectorDictionaries)
		{
			foreach (var obj in kvp.Value)
			{
				if (!obj.doNotSave)
				{
					PlayerSave.FreeObjectInfo info = new PlayerSave.FreeObjectInfo();
					info.id = obj.GetID();
					info.item = obj.GetItemType();
					info.pos = obj.SavePos();
					info.rot = obj.GetRotation();
					info.nodeDictionary = new Dictionary<string, object>();
					obj.OnSave(info.nodeDictionary);
					IMapNodeData mapNodeData = obj as IMapNodeData;
					if (mapNodeData != null)
					{
						mapNodeData.AddNodeData(info.nodeDictionary);
					}
					save.freeObjects[info.id] = info;
					savedItems++;
				}
			}
		}

		dictionaryWriteTime = s.ElapsedMilliseconds / 1000f;
		Console.WriteLine("[SAVE] Items saved: " + savedItems);
		
		s.Stop();
		s.Reset();
		s.Start();
		
		save.Save(saveName);

		fileSerializeTime = s.ElapsedMilliseconds / 1000f;
	}

	//Game world functions
	public void LoadSector(Vector2i pos)
	{
		// Only sectors with no saved data are generated. The new sector spans 100 units per index,
		// so index (2, -1) covers x 200 to 300 and z -100 to 0, which matches SectorIndex.
		if (!save.nodeSectors.TryGetValue(pos.ToString(), out PlayerSave.SectorInfo newSector))
		{
			//Generate sector from scratch
			PlayerSave.SectorInfo info = new PlayerSave.SectorInfo();
			info.nodeRepresented = pos.ToString();
			info.lowerBound = new Vector4i(pos.x * 100, 0, pos.y * 100, 0);
			info.upperBound = new Vector4i((pos.x + 1) * 100, 0, (pos.y + 1) * 100, 0);
			info.generativeSet = true;
			info.set = false;

			jobIndex++;
			
			TerrainGenerationManager.GenerationInfo work = new TerrainGenerationManager.GenerationInfo();
			work.sector = info;
			work.terrainResolution = 50;
			work.jobIndex = jobIndex;
			work.useSector = true;
			work.terrainTextureScaling = 0.2f;
			work.manager = this;
			work.genFunc = TetraConstruct.HeightFuncSafe;
			work.generateMeshes = false;
			
			// Generation runs on the thread pool without meshes. The result returns through
			// SetJobComplete and is loaded on the Update thread.
			ThreadPool.QueueUserWorkItem(new TerrainGenerationManager().SetupTerrain, work);
			// Records the job so SectorGenerated reports it as in progress and Update can find its
			// sector info by job index.
			lock (completionDictionary)
			{
				generatingPositions.Add(pos.ToString());
				completionDictionary[jobIndex] = false;
				sectorDictionary[jobIndex] = info;
			}
		}
	}

	/// <summary>
	/// Culls sectors that are far from every client's first player and hold no sector-anchor
	/// object. It removes their saved data, so a later LoadSector generates them again, and
	/// destroys their objects as culls with no deleter.
	/// </summary>
	private void DoSectorCleanse()
	{
		lock (saveLock)
		{
			// Deletions are collected first and applied after the loop, because the sector
			// dictionary cannot change while it is being enumerated.
			List<Vector2i> toDelete = new List<Vector2i>();
			//get the sector positions of the players
			List<PlayerSave.ClientInfo> playerIDs = save.previousClients;
			List<Vector2i> sectorPositions = new List<Vector2i>();
			for (int i = 0; i < playerIDs.Count; i++) {
				// Measures only each client's first player, at index 0 of its player ID list.
				sectorPositions.Add(SectorIndex(GetWorldObject(playerIDs[i].playerIDs[0]).GetPos()));
			}

			//for each sector we generated
			foreach (var key in freeSectorDictionaries) {
				bool deleteable = true;
				//if it's within a bounding box around a player, skip it
				for (int i = 0; i < sectorPositions.Count; i++) {
					Vector2i sectorPos = key.Key;
					// Distance is counted in sector steps. For example, with
					// clientSectorUpdateDistance 2, a player in sector (0, 0) keeps (1, 2), at
					// distance 3, but not (2, 2), at distance 4.
					if (sectorPos.ManhattanDistance(sectorPositions[i]) <= settings.clientSectorUpdateDistance + 1) {
						deleteable = false;
						break;
					}
				}
				
				if (deleteable) {
					// A sector holding any object whose item is a sector anchor is kept even when
					// no player is near.
					bool hasSectorAnchor = false;
					//if the sector has an anchor, skip it
					foreach (FreeObject free in key.Value) {
						if (free.item.sectorAnchor) {
							hasSectorAnchor = true;
							break;
						}
					}
					
					if (hasSectorAnchor) continue;
					
					toDelete.Add(key.Key);
				}
			}
			
			if (toDelete.Count > 0) {
				Console.WriteLine($"[MANAGER] Culling {toDelete.Count} sectors.");
			}

			for (int i = 0; i < toDelete.Count; i++) {
				save.nodeSectors.Remove(toDelete[i].ToString());
				List<FreeObject> sector = freeSectorDictionaries[toDelete[i]];
				// The list leaves the dictionary before its objects are destroyed.
				// DestroyFreeObject then finds no list for that index, so the list is not changed
				// while the foreach walks it.
				freeSectorDictionaries.Remove(toDelete[i]);
				foreach (var toCull in sector) {
					DestroyFreeObject(toCull, 0, true);
				}
			}
		}
	}
	
	/// <summary>
	/// True once a sector has saved data or is queued for generation.
	/// </summary>
	public bool SectorGenerated(string id)
	{
		return save.nodeSectors.ContainsKey(id) || generatingPositions.Contains(id);
	}
	
	/// <summary>
	/// Marks a job finished and queues its index for the Update thread. saveLock is taken before
	/// the completion lock.
	/// </summary>
	public void SetJobComplete(int index)
	{
		lock (saveLock)
		{
			lock (completionDictionary)
			{
				completionDictionary[index] = true;
				PlayerSave.SectorInfo rawData = sectorDictionary[index];
				sectorsToLoad.Add(index); //ready for main thread load
			}
		}
	}

	/// <summary>
	/// Incremented for each generation job; each value keys completionDictionary and
	/// sectorDictionary.
	/// </summary>
	private int jobIndex;
	
	/// <summary>
	/// Stores the sector and spawns its generated objects with fresh IDs, noting old-to-new IDs.
	/// After all objects exist, pipes are rewired with the remapped IDs, because a pipe may refer
	/// to an object spawned after it.
	/// </summary>
	private void LoadSectorFromInfo(PlayerSave.SectorInfo info)
	{
		save.nodeSectors[info.nodeRepresented] = info;

		if (info.generatedFree != null)
		{
			remappingDict.Clear();
			pipeList.Clear();
			foreach (var free in info.generatedFree)
			{
				FreeObject newObject = AddNewFreeObject(free.item, free.pos, free.rot, free.nodeDictionary);
				remappingDict[free.id] = newObject.GetID();

				// Pipes are found by comparing each object's item with the database's pipe item.
				if (newObject.item == ItemDatabase.singleton.pipeItem) {
					pipeList.Add(newObject as Pipe);
				}
			}

			try {
				// The try wraps the whole loop, so an exception is logged and reported but also
				// stops the rewiring of the remaining pipes in this sector.
				for (int i = 0; i < pipeList.Count; i++) {
					Pipe pipe = pipeList[i];
					ulong oldA = pipe.objectA;
					ulong oldB = pipe.objectB;

					ulong newA = remappingDict[oldA];
					ulong newB = remappingDict[oldB];
					
					pipe.RemapInputOutput(newA, newB);

					// Uses the same connection convention as PlayerBuildPipe: pipe index 1 to side
					// B, index 0 monitoring side A.
					pipe.AddConnection(1, pipe.connectionB, newB);
					pipe.AddConnectionMonitor(0, pipe.connectionA, newA);
					
					FreeMovementNode a = GetWorldObject(newA) as FreeMovementNode;
					FreeMovementNode b = GetWorldObject(newB) as FreeMovementNode;
					
					a.AddConnection(pipe.connectionA, 0, pipe.GetID());
					b.AddConnectionMonitor(pipe.connectionB, 1, pipe.GetID());
				}
			} catch (Exception e) {
				UnityEngine.Debug.LogException(e);
				UnityCrashAnalyticsTosser.AddToss(e);
			}
		}
	}

	/// <summary>
	/// Returns the saved sector info under saveLock, or null if the sector is not stored.
	/// </summary>
	public PlayerSave.SectorInfo SectorLoaded(string id)
	{
		lock (saveLock)
		{
			if (save.nodeSectors.TryGetValue(id, out PlayerSave.SectorInfo sectorInfo))
			{
				return sectorInfo;
			}

			return null;
		}
	}

	public float lastTick;

	/// <summary>
	/// Advances the tick counter, runs every tick requester, then moves the tutorial on.
	/// </summary>
	public void Tick()
	{
		tick++;
		// Drops requesters that are null before iterating.
		tickRequesters.RemoveAll(t => t == null);
		
		for (int i = 0; i < tickRequesters.Count; i++)
		{
			// Exceptions are logged and reported per requester, so one failure does not skip the
			// rest of the tick.
			try
			{
				tickRequesters[i].Tick();
			}
			catch (Exception e)
			{
				Console.WriteLine("Exception on tick: " + e.ToString());
				UnityEngine.Debug.LogException(e);
				UnityCrashAnalyticsTosser.AddToss(e);
			}
		}

		if (currentTutorial != null) {
			bool valid = true;
			// A tutorial completes once every dependency key in the save equals "1"; the loop
			// stops at the first one that does not.
			for (int i = 0; valid && i < currentTutorial.saveKeyCompletionDependencies.Length; i++) {
				valid &= (save.GetKey(currentTutorial.saveKeyCompletionDependencies[i]) == "1");
			}
			
			if (valid) {
				save.SetTutorialComplete(currentTutorial.id);
				// Clears the stored tutorial index so LoadSave does not restore a finished
				// tutorial.
				save.SetKey("tutorialIndex", "");
				currentTutorial = null;
			}
		}
		else if (tick % 5 == 0) {
			// The first tutorial that can start is chosen in database order, and its ID is stored
			// so it survives a reload.
			foreach (Tutorial tutorial in ItemDatabase.singleton.tutorials) {
				if (tutorial.CanStart(save)) {
					currentTutorial = tutorial;
					save.SetKey("tutorialIndex", currentTutorial.id.ToString());
					break;
				}
			}
		}
		
		lastTick = time;
	}

	/// <summary>
	/// Ignores a requester that is already registered, so a requester ticks at most once per Tick.
	/// </summary>
	public void RequestTick(ITickRequester requester)
	{
		if (tickRequesters.Contains(requester)) return;
		
		tickRequesters.Add(requester);
	}
	
	public void UnrequestTick(ITickRequester requester)
	{
		tickRequesters.Remove(requester);
	}
	
	/// <summary>
	/// Has no duplicate check, unlike RequestTick, so a requester added twice is updated twice per
	/// frame.
	/// </summary>
	public void RequestUpdate(IUpdateRequester r)
	{
		updateRequesters.Add(r);
	}
	
	public void UnrequestUpdate(IUpdateRequester r)
	{
		updateRequesters.Remove(r);
	}

	/// <summary>
	/// An object ID, with 0 meaning none.
	/// </summary>
	private ulong debugTarget;
	/// <summary>
	/// Seconds between autosaves, compared against game time in Update.
	/// </summary>
	public float saveInterval;
	private float lastSaved;
	private float lastSectorCleanse;
	public float sectorCleanseInterval = 10f;
	/// <summary>
	/// The list that GetNearbyObjects returns is reused by the next call, so callers must copy it
	/// before searching again.
	/// </summary>
	private List<WorldObject> lastWorldSearch;
	private List<Vector2i> checkedSectors;
	private Tutorial currentTutorial;

	/// <summary>
	/// Per-frame driver. It stores the time, updates the requesters with a clamped step, refreshes
	/// the debug target, autosaves, culls on its own interval, then loads at most one finished
	/// sector. Loading one per call spreads the cost of several finished jobs over several frames.
	/// </summary>
	public void Update(float newTime, float dt)
	{
		time = newTime;
		// Limits the step to 0 to 0.1 seconds; a 0.25 second frame is passed on as 0.1.
		dt = UnityEngine.Mathf.Clamp(dt, 0, 0.1f);
		for (int i = 0; i < updateRequesters.Count; i++)
		{
			try
			{
				updateRequesters[i].Update(dt);
			}
			catch (Exception e)
			{
				UnityEngine.Debug.Log($"Exception in type {updateRequesters[i].GetType()}");
				UnityEngine.Debug.LogException(e);
				UnityCrashAnalyticsTosser.AddToss(e);
			}
		}

		// SetDebugToSubscription returning false also clears the target, as do a missing or
		// flagged object.
		if (debugTarget != 0) {
			WorldObject w = GetWorldObject(debugTarget);
			if (w == null || w.deleteFlag || !w.SetDebugToSubscription()) {
				Console.WriteLine($"[MANAGER] Debug target missing subscription, unsetting {debugTarget}");
				debugTarget = 0;
			}
		}
		
		// For example, with saveInterval 300 and a last save at 100, the first Update after time
		// 400 saves.
		if (lastSaved + saveInterval < newTime)
		{
			Save(out float write, out float serialize);
			Console.WriteLine($"[SAVE]\t{write:N2}\t{serialize:N2}\tsave time");
		}
		
		if (time > lastSectorCleanse + sectorCleanseInterval)
		{
			lastSectorCleanse = time;
			DoSectorCleanse();
		}
		
		PlayerSave.SectorInfo info = null;
		// Only the dequeue happens under the lock; the object creation in LoadSectorFromInfo runs
		// outside it, so worker threads are not held up.
		lock (completionDictionary)
		{
			if (sectorsToLoad.Count > 0)
			{
				int s = sectorsToLoad[0];
				sectorsToLoad.RemoveAt(0);
				info = sectorDictionary[s];
			}
		}
		// The position leaves the generating list only after the sector's saved data exists, so
		// SectorGenerated stays true throughout.
		if (info != null)
		{
			LoadSectorFromInfo(info);
			lock (completionDictionary)
			{
				generatingPositions.Remove(info.nodeRepresented);
			}
		}

		save.currentTime.value = time;
	}

	/// <summary>
	/// Only free objects are destroyed; other object types found by the ID are left alone.
	/// </summary>
	public void DestroyObject(ulong id, ulong byObject = 0)
	{
		if (universalDictionary.TryGetValue(id, out WorldObject target))
		{
			if (target is FreeObject free)
			{
				DestroyFreeObject(free, byObject);
			}
		}
		else
		{
			Console.WriteLine($"[MANAGER] Tried to destroy object {id}, but couldn't find it");
		}
	}

	/// <summary>
	/// Builds an object of a given runtime type through the factory with custom constructor
	/// arguments instead of from an item type. It otherwise follows AddFreeObject's steps, but it
	/// always marks the object dirty and calls OnLoaded at once. It returns null if construction or
	/// OnBuild throws.
	/// </summary>
	public FreeObject AddNewFreeObject(Type type, object parameters, v3 pos, quat rot, Dictionary<string, object> nodeDictionary, List<Type> parameterTypes, List<object> parameterArgs)
	{
		Vector2i index = SectorIndex(pos);

		lock (freeSectorDictionaries)
		{
			// Makes sure the sector's list exists; the object itself is not added to it here.
			if (!freeSectorDictionaries.TryGetValue(index, out var sector))
			{
				sector = new List<FreeObject>();
				freeSectorDictionaries[index] = sector;
			}
		}

		WorldObject newWorldObject = null;
		if (nodeDictionary == null) {
			nodeDictionary = new Dictionary<string, object>();
		}
		
		// IDs come from the save's counter, which is bumped each time, so IDs are handed out in
		// increasing order.
		ulong objectID = save.objectIDCounter;
		save.objectIDCounter++;

		try
		{
			newWorldObject = worldObjectFactory.Create(type, parameterTypes, parameterArgs, objectID, this);
		}
		catch (Exception e)
		{
			Console.WriteLine("Exception on constructor for custom worldobject of type: " + type.ToString());
			UnityEngine.Debug.LogException(e);
			UnityCrashAnalyticsTosser.AddToss(e);
			return null;
		}

		// Objects that ask for per-frame updates are registered before positioning and OnBuild.
		if (newWorldObject is IUpdateRequester updater) {
			RequestUpdate(updater);
		}

		FreeObject newObject = (FreeObject) newWorldObject;
		
		newObject.SetPos(pos, false, true);
		newObject.SetRot(rot, false);

		universalDictionary[objectID] = newObject;
		
		try
		{
			newWorldObject.OnBuild(nodeDictionary);
		}
		catch (Exception e)
		{
			Console.WriteLine("Exception on build: " + e.ToString());
			UnityEngine.Debug.LogException(e);
			UnityCrashAnalyticsTosser.AddToss(e);
			return null;
		}
		SetDirty(newObject);

		newObject.OnLoaded();
		return newObject;
	}

	/// <summary>
	/// Takes the next ID from the save's counter and defers to AddFreeObject with dirty marking and
	/// immediate OnLoaded. A null dictionary becomes an empty one there.
	/// </summary>
	public FreeObject AddNewFreeObject(int type, v3 pos, quat rot, Dictionary<string, object> nodeDictionary = null)
	{
		PlayerSave.FreeObjectInfo info = new PlayerSave.FreeObjectInfo();

		info.item = type;
		info.id = save.objectIDCounter;
		save.objectIDCounter++;
		info.nodeDictionary = nodeDictionary;
		info.pos = pos;
		info.rot = rot;

		return AddFreeObject(info);
	}

	/// <summary>
	/// Creates a live object from stored info, keeping the info's ID. Steps run in order: sector
	/// list, factory creation, update registration, position and rotation, the ID map, OnBuild with
	/// the node dictionary, the network dirty mark, then OnLoaded unless delayed. It returns null
	/// when the factory or OnBuild throws.
	/// </summary>
	public FreeObject AddFreeObject(PlayerSave.FreeObjectInfo info, bool setDirty = true, bool delayedLoad = false)
	{
		Vector2i index = SectorIndex(info.pos);

		lock (freeSectorDictionaries)
		{
			if (!freeSectorDictionaries.TryGetValue(index, out var sector))
			{
				sector = new List<FreeObject>();
				freeSectorDictionaries[index] = sector;
			}
		}

		Item newItem = ItemDatabase.singleton.ItemFromType(info.item);
		// OnBuild always gets a dictionary, even when the info carried none.
		info.nodeDictionary = info.nodeDictionary ?? new Dictionary<string, object>();

		WorldObject newWorldObject = null;
		try
		{
			newWorldObject = worldObjectFactory.Create(newItem, info.id, this);
		}
		catch (Exception e)
		{
			UnityEngine.Debug.LogError("Exception on constructor for item: " + newItem.name + "\nTrace: " + e.StackTrace);
			UnityEngine.Debug.LogException(e);
			UnityCrashAnalyticsTosser.AddToss(e);
			return null;
		}

		if (newWorldObject is IUpdateRequester updater) {
			RequestUpdate(updater);
		}

		FreeObject newObject = (FreeObject) newWorldObject;
		
		newObject.SetPos(info.pos, false, true);
		newObject.SetRot(info.rot, false);

		// The object is reachable by ID before OnBuild, so build code can already resolve it.
		universalDictionary[info.id] = newObject;

		try
		{
			newWorldObject.OnBuild(info.nodeDictionary);
		}
		catch (Exception e)
		{
			UnityEngine.Debug.LogError("Exception on build: " + e.ToString());
			UnityEngine.Debug.LogException(e);
			UnityCrashAnalyticsTosser.AddToss(e);
			return null;
		}
		// LoadSave and NewPlayer pass false here; LoadSave also passes delayedLoad true and calls
		// OnLoaded itself.
		if (setDirty)
		{
			SetDirty(newObject);
		}

		if (!delayedLoad) {
			newObject.OnLoaded();
		}
		return newObject;
	}

	/// <summary>
	/// Tears down an object: deleteFlag guards against a second pass, it leaves its sector list,
	/// the deleter gets its inventory and an optional refund, OnDestroy runs, it leaves the update
	/// and tick lists, the network hears of it, and it leaves the ID map.
	/// </summary>
	public void DestroyFreeObject(FreeObject obj, ulong byObject = 0, bool cull = false)
	{
		if (obj.deleteFlag) return;

		obj.deleteFlag = true;
		obj.deletedBy = byObject;
		
		// The sector is worked out from the current position, so it must match the list the object
		// was filed under.
		Vector2i index = SectorIndex(obj.GetPos());
		lock (freeSectorDictionaries)
		{
			if (freeSectorDictionaries.TryGetValue(index, out var sector))
			{
				sector.Remove(obj);
			}
		}

		IInventoryHolder deleter = null;
		// A byObject of 0 means no deleter, so nothing is handed over.
		if (byObject > 0) {
			deleter = GetWorldObject(byObject) as IInventoryHolder;
		}
		IInventoryHolder destroyedInvHolder = obj as IInventoryHolder;
		if (destroyedInvHolder != null && destroyedInvHolder.GetInventory() != null && deleter != null && deleter.GetInventory() != null) {
			destroyedInvHolder.GetInventory().PushToInventory(deleter.GetInventory());
		}

		// Items flagged to refund give the deleter one of their inventory item.
		if (deleter != null && obj.item.gridMember_destroyGivesItem) {
			deleter.GetInventory().PushItem(obj.item.inventoryItem, 1, true);
		}

		obj.OnDestroy(cull, byObject);
		
		if (obj is IUpdateRequester updater) {
			UnrequestUpdate(updater);
		}
		if (obj is ITickRequester ticker) {
			UnrequestTick(ticker);
		}

		// A destroy command is sent only when a controller exists and the object has a server-side
		// subscription.
		ViewSubscription sub = obj.GetCurrentSubscription();
		if (controller != null && sub != null && sub.OnServer()) {
			controller.AddDestroyToCommandLists(sub);
		}

		// Removed last, so the object can still be found by ID until teardown is done.
		universalDictionary.Remove(obj.GetID());
	}

	/// <summary>
	/// Returns the live sector list, not a copy. An absent sector gives a fresh empty list that is
	/// not stored.
	/// </summary>
	public List<FreeObject> GetSectorFreeObjects(Vector2i pos)
	{
		lock (freeSectorDictionaries)
		{
			return (freeSectorDictionaries.TryGetValue(pos, out var obj)) ? obj : new List<FreeObject>();
		}
	}
	
	/// <summary>
	/// Moves the object between sector lists only when its sector changes or force is set. For
	/// example, x going from 99 to 101 moves it from sector 0 to sector 1. The controller then
	/// refreshes subscriptions.
	/// </summary>
	public void UpdateFreeObjectSector(FreeObject obj, v3 oldPos, v3 newPos, bool force = false)
	{
		Vector2i oldIndex = SectorIndex(oldPos);
		Vector2i newIndex = SectorIndex(newPos);
		if (oldIndex != newIndex || force)
		{
			lock (freeSectorDictionaries)
			{
				if (freeSectorDictionaries.TryGetValue(oldIndex, out var oldSector))
				{
					oldSector.Remove(obj);
				}

				if (!freeSectorDictionaries.TryGetValue(newIndex, out var newSector))
				{
					newSector = new List<FreeObject>();
					freeSectorDictionaries[newIndex] = newSector;
				}
				
				newSector.Add(obj);
			}

			if (controller != null) {
				controller.AddNewToSubscriptions(obj);
			}
		}
	}

	/// <summary>
	/// Placement is valid when no nearby object lies within the item's radius, using the automated
	/// radius if requested. The ignoring predicate is inverted into a filter, so objects it returns
	/// true for do not block.
	/// </summary>
	public bool ValidPlacement(Item gridItem, v3 pos, float rot, bool automated = false, Func<WorldObject, bool> ignoring = null)
	{
		float checkRadius = automated ? gridItem.usingAutomatedRadius : gridItem.worldRadius;
		var finalIgnoringPred = ignoring;
		if (ignoring != null) {
			finalIgnoringPred = w => !ignoring(w);
		}
		return GetNearbyObjects(pos, checkRadius, finalIgnoringPred).Count == 0;
	}

	/// <summary>
	/// Among objects near pos, picks the closest by 3D squared distance whose x-z distance from the
	/// ray's line is under that object's world radius. It returns false with a null hit when none
	/// qualify.
	/// </summary>
	public bool VirtualRaycast(v3 pos, v3 dir, float distance, out WorldObject hit) {
		WorldObject target = null;
		List<WorldObject> candidates = GetNearbyObjects(pos, distance, null);
		// Starts one above the squared range, so with distance 10 a candidate must be under 101
		// squared units away.
		float curSqrMag = (distance * distance) + 1;
		
		//raycast but only on X and Z axes
		UnityEngine.Vector2 nonAllocPos = new UnityEngine.Vector2(pos.x, pos.z);
		UnityEngine.Vector2 nonAllocDir = new UnityEngine.Vector2(dir.x, dir.z);
		
		for (int i = 0; i < candidates.Count; i++) {
			v3 checkPos = candidates[i].GetPos();
			float sqrDist = (checkPos - pos).sqrMagnitude;
			
			float distFromLine = MathHelper.LinePointDistance(nonAllocPos, nonAllocDir, new UnityEngine.Vector2(checkPos.x, checkPos.z));
			
			if (sqrDist < curSqrMag && distFromLine < candidates[i].item.worldRadius) {
				curSqrMag = sqrDist;
				target = candidates[i];
			}
		}

		hit = target;
		return hit != null;
	}

	/// <summary>
	/// Shares the reused result list of GetNearbyObjects.
	/// </summary>
	public List<WorldObject> GetNearbyWorldObjectsWithProperty<T>(v3 pos, float distance) where T : WorldObjectProperty
	{
		return GetNearbyObjects(pos, distance, o => o.GetProperty<T>() != null);
	}
	
	/// <summary>
	/// Clears and refills a single shared list, so results stay valid only until the next call.
	/// </summary>
	public List<WorldObject> GetNearbyObjects(v3 pos, float distance, Func<WorldObject, bool> withFilter) {
		if (lastWorldSearch == null) {
			lastWorldSearch = new List<WorldObject>();
		}
		lastWorldSearch.Clear();

		GetNearbyObjects(pos, distance, withFilter, lastWorldSearch);
		return lastWorldSearch;
	}
	
	/// <summary>
	/// Fills the array with objects near pos that pass the filter and stops as soon as it is full;
	/// otherwise it nulls the unused tail. It searches the centre sector, then the sectors under
	/// pos offset by distance along right, forward and both diagonals, skipping repeats.
	/// </summary>
	public void GetNearbyObjects(v3 pos, float distance, Func<WorldObject, bool> withFilter, WorldObject[] intoArray) {
		int maxObjects = intoArray.Length;
		int intoIndex = 0;
		
		
		if (checkedSectors == null) {
			checkedSectors = new List<Vector2i>();
		}
		checkedSectors.Clear();
		
		var right = v3.right * distance;
		var forward = v3.forward * distance;

		List<FreeObject> sector;
		// For example, pos x 95, z 5 with distance 10, reading right as x and forward as z, checks
		// sectors (0, 0), (1, 0), (0, -1) and (1, -1).
		Vector2i index = SectorIndex(pos);
			
		//surround the position in a 3x3 cross
		sector = GetSectorFreeObjects(index);
		checkedSectors.Add(index);
		for (int j = 0, c = sector.Count; j < c; j++)
		{
			FreeObject free = sector[j];
			v3 checkPos = free.GetPos();
			float checkRad = distance + free.item.worldRadius;
			// Reach is the search distance plus the object's radius, so distance 5 with radius 2
			// accepts squared distances up to 49. Destroyed or disconnected objects are skipped.
			if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
			{
				if (withFilter == null || withFilter(free))
				{
					intoArray[intoIndex] = free;
					intoIndex++;
					if (intoIndex == maxObjects) {
						return;
					}
				}
			}
		}
		
		// Neighbour sectors that were never created are skipped, because TryGetValue finds no
		// list.
		index = SectorIndex(pos - right);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoArray[intoIndex] = free;
						intoIndex++;
						if (intoIndex == maxObjects) {
							return;
						}
					}
				}
			}
		}
		
		index = SectorIndex(pos + right);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoArray[intoIndex] = free;
						intoIndex++;
						if (intoIndex == maxObjects) {
							return;
						}
					}
				}
			}
		}
		
		index = SectorIndex(pos + forward);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoArray[intoIndex] = free;
						intoIndex++;
						if (intoIndex == maxObjects) {
							return;
						}
					}
				}
			}
		}
		
		index = SectorIndex(pos - forward);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoArray[intoIndex] = free;
						intoIndex++;
						if (intoIndex == maxObjects) {
							return;
						}
					}
				}
			}
		}
		
		index = SectorIndex(pos - forward - right);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoArray[intoIndex] = free;
						intoIndex++;
						if (intoIndex == maxObjects) {
							return;
						}
					}
				}
			}
		}
		
		index = SectorIndex(pos - forward + right);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoArray[intoIndex] = free;
						intoIndex++;
						if (intoIndex == maxObjects) {
							return;
						}
					}
				}
			}
		}
		
		index = SectorIndex(pos + forward - right);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoArray[intoIndex] = free;
						intoIndex++;
						if (intoIndex == maxObjects) {
							return;
						}
					}
				}
			}
		}
		
		index = SectorIndex(pos + forward + right);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoArray[intoIndex] = free;
						intoIndex++;
						if (intoIndex == maxObjects) {
							return;
						}
					}
				}
			}
		}
		
		// Ending with nulls lets callers stop reading at the first null entry.
		for (int i = intoIndex; i < maxObjects; i++) {
			intoArray[i] = null;
		}
	}
	
	/// <summary>
	/// Appends to the caller's list without clearing it; the sectors searched are the same as in
	/// the array overload.
	/// </summary>
	public void GetNearbyObjects(v3 pos, float distance, Func<WorldObject, bool> withFilter, List<WorldObject> intoList) {
		if (checkedSectors == null) {
			checkedSectors = new List<Vector2i>();
		}
		checkedSectors.Clear();

		List<FreeObject> sector;
		Vector2i index = SectorIndex(pos);
			
		//surround the position in a 3x3 cross
		sector = GetSectorFreeObjects(index);
		checkedSectors.Add(index);
		for (int j = 0, c = sector.Count; j < c; j++)
		{
			FreeObject free = sector[j];
			v3 checkPos = free.GetPos();
			float checkRad = distance + free.item.worldRadius;
			if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
			{
				if (withFilter == null || withFilter(free))
				{
					intoList.Add(free);
				}
			}
		}
		
		index = SectorIndex(pos - v3.right * distance);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoList.Add(free);
					}
				}
			}
		}
		
		index = SectorIndex(pos + v3.right * distance);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoList.Add(free);
					}
				}
			}
		}
		
		index = SectorIndex(pos + v3.forward * distance);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoList.Add(free);
					}
				}
			}
		}
		
		index = SectorIndex(pos - v3.forward * distance);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoList.Add(free);
					}
				}
			}
		}
		
		index = SectorIndex(pos - v3.forward * distance - v3.right * distance);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoList.Add(free);
					}
				}
			}
		}
		
		index = SectorIndex(pos - v3.forward * distance + v3.right * distance);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoList.Add(free);
					}
				}
			}
		}
		
		index = SectorIndex(pos + v3.forward * distance - v3.right * distance);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoList.Add(free);
					}
				}
			}
		}
		
		index = SectorIndex(pos + v3.forward * distance + v3.right * distance);
		if (!checkedSectors.Contains(index) && freeSectorDictionaries.TryGetValue(index, out sector)) {
			checkedSectors.Add(index);
			for (int j = 0, c = sector.Count; j < c; j++)
			{
				FreeObject free = sector[j];
				v3 checkPos = free.GetPos();
				float checkRad = distance + free.item.worldRadius;
				if ((v3.FlatSqrDistance(pos, checkPos) <= checkRad * checkRad) && !free.destroyedOrDisconnected)
				{
					if (withFilter == null || withFilter(free))
					{
						intoList.Add(free);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Unit grid steps in order +x, -x, +y, -y, +z, -z; the cast of a GridDirections value indexes
	/// into this array.
	/// </summary>
	public static Vector4i[] directions = { new Vector4i(1, 0, 0, 0), new Vector4i(-1, 0, 0, 0), new Vector4i(0, 1, 0, 0), new Vector4i(0, -1, 0, 0), new Vector4i(0, 0, 1, 0), new Vector4i(0, 0, -1, 0) };

	/// <summary>
	/// The offset depends only on the direction; the position argument to OffsetFromDir is not
	/// used.
	/// </summary>
	public static Vector4i GetNeighborPos(Vector4i pos, GridDirections dir)
	{
		return pos + OffsetFromDir(dir, pos);
	}

	public static v3 WorldPos(Vector4i pos)
	{
		return new v3(pos.x, pos.y, pos.z);
	}

	/// <summary>
	/// Rounds each axis to the nearest integer grid cell with w set to 0.
	/// </summary>
	public static Vector4i ClosestGridPos(v3 worldPos)
	{
		return new Vector4i(
			ThreadSafeMath.RoundToInt(worldPos.x),
			ThreadSafeMath.RoundToInt(worldPos.y),
			ThreadSafeMath.RoundToInt(worldPos.z),
			0);
	}

	public static Vector4i OffsetFromDir(GridDirections dir, Vector4i pos)
	{
		return directions[(int) dir];
	}

	/// <summary>
	/// Floors x and z over 100, so x -1 lands in sector -1 and x 250 in sector 2.
	/// </summary>
	public static Vector2i SectorIndex(v3 pos)
	{
		return new Vector2i(ThreadSafeMath.FloorToInt(pos.x / 100f), ThreadSafeMath.FloorToInt(pos.z / 100f));
	}

	public static Vector2i SectorIndex(Vector4i pos)
	{
		return new Vector2i(ThreadSafeMath.FloorToInt(pos.x / 100f), ThreadSafeMath.FloorToInt(pos.z / 100f));
	}

	/// <summary>
	/// Upper bound on A* expansions before the search gives up and returns a partial path.
	/// </summary>
	const int searchLimit = 500;

	/// <summary>
	/// The A* working sets are static and shared by every call, so two searches must not run at the
	/// same time.
	/// </summary>
	private static HashSet<Vector4i> closedset;
	private static Dictionary<Vector4i, float> g_score;
	private static HashSet<Vector4i> openset;
	private static Dictionary<Vector4i, float> fscore;
	private static Dictionary<Vector4i, Vector4i> came_from;

	/// <summary>
	/// A* over the six-neighbour grid, where openFunc decides whether a cell can be entered and
	/// each step costs 1. If it reaches the end it returns the path from start to end. If the open
	/// set empties or 500 expansions pass, it returns the path to the lowest-scored cell left open,
	/// or to the lowest-scored closed cell when none are open.
	/// </summary>
	public static List<Vector4i> aStar(Vector4i start, Vector4i end, Func<Vector4i, bool> openFunc)
	{
		// closedset is a list of all nodes already visited.

		if (closedset == null)
		{
			closedset = new HashSet<Vector4i>();
			g_score = new Dictionary<Vector4i, float>();
			openset = new HashSet<Vector4i>();
			fscore = new Dictionary<Vector4i, float>();
			came_from = new Dictionary<Vector4i, Vector4i>();
		}
		
		closedset.Clear();
		g_score.Clear();
		openset.Clear();
		fscore.Clear();
		came_from.Clear();
		
		g_score[start] = 0;
		openset.Add(start);
		fscore[start] = g_score[start] + distance(start, end);
		int iterations = 0;
		while (openset.Count > 0 && iterations < searchLimit)
		{
			iterations++;
			// Picks the open cell with the lowest score by a linear scan.
			Vector4i current = openset.Aggregate((l, r) => fscore[l] < fscore[r] ? l : r);
			if (current == end)
			{
				return reconstruct_path(came_from, end);
			}

			openset.Remove(current);
			closedset.Add(current);
			for (int i = 0; i < 6; i++)
			{
				Vector4i neighbor = GetNeighborPos(current, (GridDirections) i);
				if (closedset.Contains(neighbor) || !openFunc(neighbor))
				{
					continue;
				}

				// The current cell is always in g_score, so the infinity fallback does not apply
				// to it.
				float tentativeG_Score = (g_score.ContainsKey(current) ? g_score[current] : float.PositiveInfinity) + 1;
				float someVal = g_score.ContainsKey(neighbor) ? g_score[neighbor] : float.PositiveInfinity;
				if (!openset.Contains(neighbor) || tentativeG_Score < someVal)
				{
					came_from[neighbor] = current;
					g_score[neighbor] = tentativeG_Score;
					fscore[neighbor] = g_score[neighbor] + distance(neighbor, end);
					openset.Add(neighbor);
				}
			}
		}

		// All closed cells had a score set when they were opened, so the fallback over the closed
		// set can compare them.
		Vector4i min = (openset.Count > 0 ? openset : closedset).Aggregate((l, r) => fscore[l] < fscore[r] ? l : r);
		return reconstruct_path(came_from, min);
	}

	/// <summary>
	/// Follows predecessors back from the given cell to the start, which has none, then reverses,
	/// so the list runs start first; an end equal to the start gives one cell.
	/// </summary>
	private static List<Vector4i> reconstruct_path(Dictionary<Vector4i, Vector4i> came_from, Vector4i end)
	{
		List<Vector4i> reconstruction = new List<Vector4i>();
		reconstruction.Add(end);
		Vector4i cur = end;
		while (came_from.ContainsKey(cur))
		{
			reconstruction.Add(came_from[cur]);
			cur = came_from[cur];
		}

		reconstruction.Reverse();
		return reconstruction;
	}

	/// <summary>
	/// Heuristic: Manhattan distance plus 1 minus the inverse of the straight-line length. A delta
	/// of (1, 0, 0) scores 1 and (1, 1, 0) scores about 2.29; a zero delta divides by zero and
	/// gives negative infinity.
	/// </summary>
	private static float distance(Vector4i a, Vector4i b)
	{
		Vector4i manhattanDelta = a - b;
		return manhattanDelta.ManhattanDistance() + 1 - 1f / manhattanDelta.magnitude;
	}

	/// <summary>
	/// Uniform in [0, 1) from the random source created in Setup.
	/// </summary>
	public float NextFloat()
	{
		return (float) random.NextDouble();
	}

	/// <summary>
	/// Uniform in [0, range) from the same source.
	/// </summary>
	public int NextInt(int range)
	{
		return random.Next(range);
	}

	/// <summary>
	/// Zenject factory type for creating WorldManager instances through the container.
	/// </summary>
	public class Factory : PlaceholderFactory<WorldManager>
	{
		
	}
}
