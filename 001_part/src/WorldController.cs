using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using Steamworks;
using System.Collections;
using Zenject;

public class WorldController : IInitializable, ITickable, IDirtyRequest, INetworkInterface {

	// Constants
	public const bool isClient = true; // We know at compile time in which direction we're inheriting from

	#region Zenject properties
	private IFactory<Item, GameObject> _viewerFactory;
    private IFactory<WorldManager> managerFactory;
    private Overlord overlord;
	private AsyncProcessor asyncProcessor;
	private IControllablePlayer player;
	#endregion

	#region Public properties
	public bool isServer;
	public bool debugOnHover = false;
    private CSteamID serverID;
    public CSteamID lobbyID;
    public bool connectedToLobby;
	public ViewSubscription saveSubscription;
	public ViewSubscription localPlayerSubscription;
	public float lastTick;
	public float lastTime;
	#endregion

	#region Private properties
	private bool makingLobby;
    private WorldManager manager;
    private HashSet<ulong> doNotBuild;
	private List<IViewObject> saveSubscribers = new List<IViewObject>();
	private List<IViewObject> localPlayerSubscribers = new List<IViewObject>();
	private List<CSteamID> connectionNotificationQueue = new List<CSteamID>();
    private ClientInfo localClient; //The server is always a client, so use this client on a Server as well
	private List<ViewerTimePair> predictedDestroys = new List<ViewerTimePair>();
	private Dictionary<Vector2i, string> cachedSectorIndices = new Dictionary<Vector2i, string>();
	private ViewSubscription _saveSubscription;
	private Action onConnectedToLobby;
	private List<ClientInfo> clients;
	private Dictionary<ulong, ViewSubscription> subscriptions;
	private LineSegmentManager localLines;
	#endregion

	// Steam callbacks
	protected Callback<P2PSessionRequest_t> m_P2PSessionRequest;
	protected Callback<PersonaStateChange_t> m_PersonaInformation;
	protected Callback<LobbyCreated_t> m_LobbyCreated;

	//handling command lists
	private Action<CSteamID, ulong> addDestroyCommand;
	private Func<CSteamID, bool> missingCommands;
	private v3 buildingCommandPos;
    private quat buildingCommandRot;
    private int buildingCommandKey;
    private object buildingCommandVal;
    private Action<CSteamID, ulong> buildDirtyTransform, buildDirtyGeneral;
	private List<Vector2i> nearbySectors = new List<Vector2i>();
	private List<Vector2i> destroySectors = new List<Vector2i>();
	private List<Vector2i> spiral;



	// Constants
	public static float tickRate = 10; // Hz
	public static float tickInterval = 1f / tickRate; // seconds to wait between ticks
	public static float tickPerMinute = tickRate * 60f; // seconds in a minute
	private float lastEstimatedTimeOffset;
	/// <summary>
	/// Time in seconds between bundles of updates
	/// </summary>
	public const float serverDirtyRate = .1f;
	/// <summary>
	/// Time in seconds between checks for nearby sectors for clients
	/// </summary>
	public float clientUpdateInterval = 0.2f;
	

	// Networking
	private class ClientInfo {
        public SubscriptionCommand saveCommand;
        public List<ulong> players = new List<ulong>();
        public float lastSectorUpdate;
        public float lastDirtyUpdate;
        public CSteamID steamID;
        public Dictionary<ulong, int> dirtyCommandIndices = new Dictionary<ulong, int>();
        public PoolableList<SubscriptionCommand> commandLists = new PoolableList<SubscriptionCommand>();
        public HashSet<Vector2i> sentSectors = new HashSet<Vector2i>();
        public List<WorldObject> dirtyChecks = new List<WorldObject>();
		public bool forceReset;
    }

	private class ViewerTimePair {
		public WorldObjectViewer viewer;
		public float destroyTime;
	}

	public interface IControllablePlayer {
		GameObject GetGameObject();
	}



    private PettingMessageChunkBuilder chunkBuilder;
	private PettingWriter writer;

	/// <summary>
	/// Zero-index of a player prediction on a client.
	/// </summary>
	public const string ClientPredictionIDKey = "cl_p";

	private Dictionary<string, GameObject> clientSidePredictions;
	private int clientPredictionIndex;

	private Dictionary<ulong, ViewSubscription> clientSubscriptions;
    /// <summary>
    /// Hack to see time synchronization
    /// </summary>
    public static int create_made;
	public static int create_sum;
	private byte[] rawMessage;
	private MemoryStream messageStream;


	#region Zenject DI Injection
	[Inject]
	public void Inject(IFactory<Item, GameObject> viewerFactory, IFactory<WorldManager> managerFactory,Overlord overlord,
		IControllablePlayer player,
		AsyncProcessor asyncProcessor)
    {
        _viewerFactory = viewerFactory;
        this.managerFactory = managerFactory;
        this.overlord = overlord;
		this.asyncProcessor = asyncProcessor;
		this.player = player;
    }
	#endregion

	// This is an interface that allows us to register to request notifications of destruction (really just the destruction request,
	// we can't be notified when we actually get destroyed)
	private Dictionary<ulong, List<IDestructionRequester>> destructionRequesters = new Dictionary<ulong, List<IDestructionRequester>>();
    public void Initialize()
    {
        Debug.Log("[CONTROLLER] Setting up controller");

		//Set up callbacks from Steam
		if (SteamManager.Initialized) {
			m_P2PSessionRequest = Callback<P2PSessionRequest_t>.Create(P2PSessionRequest);
			m_LobbyCreated = Callback<LobbyCreated_t>.Create(LobbyCreated);
			m_PersonaInformation = Callback<PersonaStateChange_t>.Create(PersonaChanged);
		}else{
			Debug.Log("[STEAM] Steam manager not initialized");
		}
        overlord.RequestSetup(this);

		addDestroyCommand = AddDestroy;
		missingCommands = MissingCommands;
		buildDirtyTransform = (sId, oID) => BuildDirty(sId, oID, true);
		buildDirtyGeneral = (sId, oID) => BuildDirty(sId, oID, false);

		chunkBuilder = new PettingMessageChunkBuilder();

		localLines = new LineSegmentManager();
		create_made = 0;
		create_sum = 0;
    }

    /// <summary>
    /// Requests a new player
    /// </summary>
    /// <param name="localPlayerNum">0 for the first player on this client, 1 for second, etc...</param>
    public void RequestNewPlayerServer(int localPlayerNum, bool local, CSteamID client)
    {
        if (isServer)
        {
            if (local)
            {
                ulong pID = manager.AddPlayer("local", localPlayerNum);
                localClient.players.Add(pID);
                return;
            }
            Debug.Log("[NETWORKING] New player request from " + client);
            var cli = -1;
            for (int i = 0; i < clients.Count; i++)
            {
                if (clients[i].steamID == client)
                {
                    cli = i;
                    break;
                }
            }
            if (cli != -1)
            {
                ulong id = manager.AddPlayer(client.ToString(), localPlayerNum);
                if (!clients[cli].players.Contains(id))
                {
					clients[cli].players.Add(id);
				}

				// If Steam already has the name (no request needed) it is announced now; otherwise
				// the client is queued and PersonaChanged announces it when the name arrives.
				if (!SteamFriends.RequestUserInformation(client, true)) {
					string name = SteamFriends.GetFriendPersonaName(client);
					saveSubscription.SetKey("Src", name + " connected", false);
				} else {
					connectionNotificationQueue.Add(client);
				}

				var playerObject = manager.GetWorldObject(id);
				AddNewToSubscriptions(playerObject);
				// Forces this client's next sector scan to resend creates for everything in range.
				clients[cli].forceReset = true;
            }
        }
    }

    /// <summary>
    /// Requests a new player from the server, only works if client
    /// </summary>
    /// <param name="localPlayerNum">0 for the first player on this client, 1 for second, etc...</param>
    public void RequestNewPlayerClient(int localPlayerNum)
    {
        if (connectedToLobby)
        {
            Debug.Log("[NETWORKING] Requesting new player from server " + serverID);

			using (var w = new PettingWriter()) {
                // Type byte 0 marks a new-player request; the server reads it before the player
                // number.
                w.Write((byte)0);// This is a sort of ignored byte, it means nothing, but the server looks at messages and sees that as a save request
                w.Write((ulong)localPlayerNum);
                w.SteamSendReliable(serverID);
            }
        }
    }



    #region Callbacks

	/// <summary>
	/// We've been asked to sent a P2P Message
	/// </summary>
	/// <param name="pCallback"></param>
    private void P2PSessionRequest(P2PSessionRequest_t pCallback)
    {
        if (!connectedToLobby)
        {
            Debug.Log("[NETWORKING] Remote user tried to connect when not in lobby");
            return;
        }
		if (!isServer) {
            Debug.Log("[NETWORKING] Getting session request from a server, probably; going to ignore");
            return;
        }
        if (pCallback.m_steamIDRemote == SteamUser.GetSteamID())
        {
            // This is us
            return;
        }
        Debug.Log("[NETWORKING] Session request from " + pCallback.m_steamIDRemote);

        int lobbySize = SteamMatchmaking.GetNumLobbyMembers(lobbyID);
        for (int i = 0; i < lobbySize; i++)
        {
            CSteamID lobbyMateID = SteamMatchmaking.GetLobbyMemberByIndex(lobbyID, i);
            if (lobbyMateID == SteamUser.GetSteamID()) continue;
            if (pCallback.m_steamIDRemote == lobbyMateID)
            {
                Debug.Log("[NETWORKING] User " + lobbyMateID + " connection accepted");
                SteamNetworking.AcceptP2PSessionWithUser(lobbyMateID);

                //Find or add client to list
				EnsureClientInList(lobbyMateID);
                return;
            }
        }

        Debug.Log("[NETWORKING] Session request from user not in lobby " + pCallback.m_steamIDRemote);
    }

	/// <summary>
	/// Confirm we have a client in our client list for use locally.
	/// </summary>
	/// <param name="id">Client ID</param>
	/// <returns></returns>
	private ClientInfo EnsureClientInList(CSteamID id) {
		bool cli = false;
		int index = 0;
		for (int i = 0; i < clients.Count; i++) {
			if (clients[i].steamID == id) {
				cli = true;
				index = i;
				break;
			}
		}
		if (!cli) {
			var temp2 = new ClientInfo();
			temp2.steamID = id;
			clients.Add(temp2);
			index = clients.Count - 1;
		}

		return clients[index];
	}

	/// <summary>
	/// Whether the given user is currently a member of our lobby.
	/// </summary>
	/// <param name="id">User ID</param>
	/// <returns></returns>
	private bool IsLobbyMember(CSteamID id) {
		if (!connectedToLobby) return false;
		int lobbySize = SteamMatchmaking.GetNumLobbyMembers(lobbyID);
		for (int i = 0; i < lobbySize; i++) {
			if (SteamMatchmaking.GetLobbyMemberByIndex(lobbyID, i) == id) return true;
		}
		return false;
	}

	/// <summary>
	/// Get a client name from their ID
	/// </summary>
	/// <param name="clientID">An ID we get from a save</param>
	/// <returns></returns>
	public string RequestSteamName(string clientID) {
		if (UInt64.TryParse(clientID, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gOrD)) {
			return RequestSteamName(gOrD);
		}
		return "";
	}

	/// <summary>
	/// Get a client name from their ID
	/// </summary>
	/// <param name="ulID">An ID in the form of a Ulong</param>
	/// <returns></returns>
	public string RequestSteamName(ulong ulID) {
		return SteamFriends.GetFriendPersonaName(new CSteamID(ulID));
	}

	/// <summary>
	/// If the game is placed in offline mode this will return a fake name we can use.
	/// </summary>
	/// <returns></returns>
	public string LocalSteamName() {
		if (SteamAPI.IsSteamRunning()) {
			return SteamFriends.GetPersonaName();
		}
		return "local";
	}

	/// <summary>
	/// Callback called when a player changes their Steam Name
	/// </summary>
	/// <param name="pCallback"></param>
	private void PersonaChanged(PersonaStateChange_t pCallback) {
		CSteamID id = new CSteamID(pCallback.m_ulSteamID);
		if (isServer && connectionNotificationQueue.Contains(id)) {
			connectionNotificationQueue.Remove(id);
			string name = SteamFriends.GetFriendPersonaName(id);
			this.saveSubscription.SetKey("Src", name + " connected", false);
		}
	}

	/// <summary>
	/// Callback for making a Lobby
	/// </summary>
	/// <param name="pCallback"></param>
	private void LobbyCreated(LobbyCreated_t pCallback) {
		lobbyID = new CSteamID(pCallback.m_ulSteamIDLobby);
		connectedToLobby = true;
        makingLobby = false;

		// The lobby's game server is set to this user's Steam ID, which guests read back in
		// SetupClient as the server to send to.
		SteamMatchmaking.SetLobbyGameServer(lobbyID, 0, 0, SteamUser.GetSteamID()); // Will you steer me straight to this weird lobby? (priv key is settings lul)
		if (pCallback.m_eResult != EResult.k_EResultOK) {
			Debug.Log("[NETWORKING] Lobby error: " + pCallback.m_eResult);
        }

        Debug.Log("[NETWORKING] Connected to lobby as server: " + lobbyID + "\n" + pCallback.m_eResult);

		if (onConnectedToLobby != null) onConnectedToLobby();
    }
	#endregion

	/// <summary>
	/// Disconnect from a lobby
	/// </summary>
	public void Disconnect() {
		if (connectedToLobby) {
			Debug.Log("[NETWORKING] Leaving lobby " + lobbyID);
			SteamMatchmaking.LeaveLobby(lobbyID);
		}
		if (!isServer) {
			SteamNetworking.CloseP2PSessionWithUser(serverID);
		}

		//Tell everyone we're leaving before killing connection
		if (isServer && clients != null) {
            Debug.Log("[NETWORKING] Closing down client connections");
			// Starts at 1 to skip the local client; each guest gets a reliable packet with one
			// Disconnect command.
			for (int i = 1; i < clients.Count; i++) {
                //RIP Data layout for messages I guess
                writer.SeekZero();
				writer.Write(1);// Type code for the client to know when the server is sending something
				var quitCommand = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
				quitCommand.command = SubscriptionCommand.Type.Disconnect;

				quitCommand.Serialize(writer); //This one is just a signifier, not containing real data
				ObjectPool<SubscriptionCommand>.GiveBackToPool(quitCommand);
				writer.SteamSendReliable(clients[i].steamID);
			}
		}
		if (m_P2PSessionRequest != null) {
			m_P2PSessionRequest.Unregister();
			m_LobbyCreated.Unregister();
		}
	}

	public void SetupServer(PlayerSave save, string saveName)
    {
        subscriptions = new Dictionary<ulong, ViewSubscription>();
        doNotBuild = new HashSet<ulong>();

        //Get ready for client-side predictions
        clientSidePredictions = new Dictionary<string, GameObject>();

        // Set up clients
        clients = new List<ClientInfo>();
        localClient = new ClientInfo(); // This is us
        clients.Add(localClient);

		isServer = true;
        connectedToLobby = false;
		
        if (manager == null)
        {
            WorldManager wManager = managerFactory.Create();
            manager = wManager;
            manager.Setup();
            manager.LoadSave(save, saveName);
			manager.saveInterval = 300;

            _saveSubscription = new ViewSubscription(this, ViewSubscription.Side.Server);
            _saveSubscription.saveSubscription = true;
            save.SetSubscription(_saveSubscription);
			
			this.saveSubscription = new ViewSubscription(this, ViewSubscription.Side.Client);
			saveSubscription.saveSubscription = true;
			foreach (var view in saveSubscribers) {
				view.SetSubscription(saveSubscription);
			}

			RequestNewPlayerServer(0, true, CSteamID.Nil);

			if (SteamManager.Initialized) {
				SteamFriends.SetRichPresence("status", "Petting something adorable.");
			}
		}
    }

	public void SetupClient(CSteamID lobbyID)
    {
		doNotBuild = new HashSet<ulong>();
		subscriptions = new Dictionary<ulong, ViewSubscription>();

		//Get ready for client-side predictions
		clientSidePredictions = new Dictionary<string, GameObject>();
		//Setup client info
		localClient = new ClientInfo();
		isServer = false;
		connectedToLobby = true; 

		this.saveSubscription = new ViewSubscription(this, ViewSubscription.Side.Client);
		saveSubscription.saveSubscription = true;
		foreach (var view in saveSubscribers) {
			view.SetSubscription(saveSubscription);
		}
		if (SteamManager.Initialized) {
			this.lobbyID = lobbyID;
			Debug.Log("[NETWORKING] Connecting to server");
			if (SteamMatchmaking.GetLobbyGameServer(lobbyID, out uint gIP, out ushort gP, out serverID)) {
				RequestNewPlayerClient(0);
				if (SteamManager.Initialized) {
					SteamFriends.SetRichPresence("status", "Petting something adorable.");
				}
			} else {
				System.Console.WriteLine("[NETWORKING] Lobby gameserver not found");
			}
		}
	}

	public void SetupLobby(Action onConnected)
    {
        if (SteamManager.Initialized && !connectedToLobby && !makingLobby && isServer)
        {
            // Friends-only lobby of up to 10 members; the result arrives through LobbyCreated, and
            // makingLobby blocks a second request meanwhile.
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 10); // Will cause LobbyCreated() to be called
            makingLobby = true;
            onConnectedToLobby = onConnected;
        }
    }

	/// <summary>
	/// Get a list of all local players, should only be used by WorldManager on either the server, or local game
	/// </summary>
	/// <returns></returns>
	public List<ulong> GetLocalPlayers() {
		return localClient.players;
    }

    public void Save()
    {
        if (isServer)
        {
            manager.Save(out _, out _);
        }
    }

    public void SendPacketToServer(MemoryStream requestStream)
    {
		if (isServer) {
			//JIT Request Packet for local server.
			PettingReader reader = new PettingReader(requestStream, true);
			manager.PlayerRequest(reader);
		} else {
			if (connectedToLobby) {
				// Only the written part of the buffer is sent, up to Position, not the whole
				// buffer.
				SteamNetworking.SendP2PPacket(serverID, requestStream.GetBuffer(), (uint)requestStream.Position, EP2PSend.k_EP2PSendReliable);
			}
		}
    }

    public void SendPacketToClient(GameClient client, MemoryStream stream)
    {
    }

    public void RegisterResponder(INetworkPacketResponder responder)
    {

    }

	/// <summary>
	/// Request we remove an object associated with the WorldController early (on this MC Only)
	/// so we can create and get a response from the server quicker.
	/// </summary>
	/// <param name="viewer"> The viewer we are predicting a destroy for</param>
	public void RequestDestroyPrediction(WorldObjectViewer viewer) {
		// The pair is added to predictedDestroys here, so the viewer is hidden and
		// UpdateDestroyPredictions restores it if the destroy is never confirmed.
		ViewerTimePair timePair = new ViewerTimePair() {
			viewer = viewer,
			destroyTime = Time.time
		};
		timePair.viewer.gameObject.SetActive(false);
		predictedDestroys.Add(timePair);
	}

	/// <summary>
	/// Each update we also need to verify that our Predictions haven't expired and we should show a revert the prediction.
	/// </summary>
	private void UpdateDestroyPredictions() {
		for (int i = 0; i < predictedDestroys.Count; i++) {
			ViewerTimePair pair = predictedDestroys[i];
			if (pair.viewer == null) {
				predictedDestroys.RemoveAt(i);
				i--;
				continue;
			}
			// A predicted destroy with no server confirmation after 10 seconds is undone by
			// showing the viewer again.
			if (Time.time - pair.destroyTime > 10f) {
				pair.viewer.gameObject.SetActive(true);
				predictedDestroys.RemoveAt(i);
				i--;
			}
		}
    }
    
    public void AddDestroyToCommandLists(ViewSubscription forSubscription)
    {
        forSubscription.ForSubscribers(addDestroyCommand);
    }
    private void AddDestroy(CSteamID id, ulong objectID)
    {
        for (int i = 0; i < clients.Count; i++)
        {
            if (clients[i].steamID == id)
            {
                var cmd = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
                cmd.command = SubscriptionCommand.Type.Destroy;
                cmd.id = objectID;
                clients[i].commandLists.Add(cmd);
            }
        }
    }
    /// <summary>
    /// There is an elusive race condition that occurs sometimes, and throws an error,
    /// this safeguards against it, but should only be called in that rare instance;
    /// </summary>
    /// <param name="id"></param>
    private bool MissingCommands(CSteamID id)
    {
        for (int i = 0; i < clients.Count; i++)
            if (clients[i].steamID == id)
                return clients[i].commandLists == null;
        return true;
    }


	/// <summary>
	/// Assumes that our clients list has been cleared out before running.
	/// </summary>
	private void UpdateClientSubscriptions() {

		// The spiral is built once, from the distance in effect on the first call; e.g. a distance
		// of 3 gives 2*3*(2*3)=36 offsets around the player sector.
		int dist = manager.settings.clientSectorUpdateDistance;
		if (spiral == null) {
			spiral = new List<Vector2i>();
			for (int i = 0; i < 2 * dist * (2 * dist); i++) {
				spiral.Add(MathHelper.SpiralCurve(i));
			}
		}
		//Iterate over all clients, effectively sending any updates relevant to that client
		lock (manager.saveLock) {
			//Make sure we clean up any clients that have left before we try to update.
			if (SteamManager.Initialized && connectedToLobby) {
				int numClientsConnected = SteamMatchmaking.GetNumLobbyMembers(lobbyID);
				// Starts at 1 so the local client in slot 0 is never checked against the lobby or
				// removed.
				for (int j = 1; j < clients.Count; j++) {
					bool clientConnected = false;
					for (int i = 0; i < numClientsConnected; i++) {
						if (clients[j].steamID == SteamMatchmaking.GetLobbyMemberByIndex(lobbyID, i)) {
							clientConnected = true;
							break;
						}
					}
					if (!clientConnected) {
						//Kill off player
						for (int p = 0; p < clients[j].players.Count; p++) {
							WorldObject player = manager.GetWorldObject(clients[j].players[p]);
							var sub = player.GetCurrentSubscription();
							if (sub != null) {

								//Inform any players that this player has left.
								AddDestroyToCommandLists(sub);
							}
							player.ClearSubscription();
							(player as Player).connected = false;
						}

						var name = SteamFriends.GetFriendPersonaName(clients[j].steamID);
						saveSubscription.SetKey("Src", name + " disconnected", false);

						Debug.Log("[NETWORKING] Removing disconnected client" + clients[j].steamID);
						SteamNetworking.CloseP2PSessionWithUser(clients[j].steamID);
						// Removing shifts the list, so j is stepped back to look at the entry that
						// moved into this slot.
						clients.RemoveAt(j);
						j--;
					}
				}
			}
			for (int c = 0; c < clients.Count; c++) {
				ClientInfo cInfo = clients[c];
				// Each client is rescanned at most once per clientUpdateInterval (0.2 s by
				// default).
				if (!(cInfo.lastSectorUpdate + clientUpdateInterval > Time.time)) {
					nearbySectors.Clear();
					destroySectors.Clear();
                    cInfo.lastSectorUpdate = Time.time;
                    CSteamID ID = cInfo.steamID;
					List<v3> clientPlayerPositions = new List<v3>();
					List<Vector2i> clientPlayerSectors = new List<Vector2i>();
					//For each player simulate the players current position, otherwise items just disappear from underneath them.
					for (int i = 0; i < cInfo.players.Count; i++) {
						Player p = manager.GetWorldObject(cInfo.players[i]) as Player;
						clientPlayerPositions.Add(p.GetPos());
						Vector2i playerSector = WorldManager.SectorIndex(p.GetPos());
						clientPlayerSectors.Add(playerSector);
						for (int s = 0; s < spiral.Count; s++) {
							Vector2i newSector = spiral[s] + playerSector;

							//https://gis.stackexchange.com/questions/110149/how-do-i-calculate-manhattan-distance-precisely-join-the-arc-mid-points
							int distanceAway = Math.Abs(newSector.x - playerSector.x) + Math.Abs(newSector.y - playerSector.y);
							if (distanceAway > dist + 1 && !nearbySectors.Contains(newSector) && !destroySectors.Contains(newSector)) {
								destroySectors.Add(newSector);
                            }else if (distanceAway <= dist && !nearbySectors.Contains(newSector)) {
								nearbySectors.Add(newSector);
                                // A sector near one player overrides a drop chosen for another
                                // player of the same client.
                                destroySectors.Remove(newSector);
							}
                        }
					}

					//For each sector we've sent, determine if it's way out of range
					foreach (var sent in cInfo.sentSectors) {
						for (int p = 0; p < clientPlayerSectors.Count; p++) {
							Vector2i playerSector = clientPlayerSectors[p];
							int distanceAway = Math.Abs(sent.x - playerSector.x) + Math.Abs(sent.y - playerSector.y);
							//If we're outside of 1 sector of where we're supposed to be
							if (distanceAway > dist + 1 && !nearbySectors.Contains(sent) && !destroySectors.Contains(sent)) {
								destroySectors.Add(sent);
							}
						}
                    }

                    //Get ready to send a bundle of updates!
					PoolableList<SubscriptionCommand> commandList = clients[c].commandLists;

					//Get newly nearby sectors
					int updates = 0;
					for (int s = 0; s < nearbySectors.Count; s++) {
						string index = GetCachedSectorIndex(nearbySectors[s]);
						// A sector not yet generated is only queued for loading here; its objects
						// are sent on a later scan once it has loaded.
						if (!manager.SectorGenerated(index)) { //LOAD DAMNIT!
							manager.LoadSector(nearbySectors[s]);
						} else if (manager.SectorLoaded(index) != null) {
							if (!cInfo.sentSectors.Contains(nearbySectors[s])) {
								List<FreeObject> objs = manager.GetSectorFreeObjects(nearbySectors[s]);
								updates += objs.Count;
								for (int i2 = objs.Count, i = 0; i < i2; i++) {
									var obj = objs[i];
									Player otherPlayerObj = obj as Player;

									//Bail out, we don't want to make ANY sort of update for this otherPlayerObj
									if (otherPlayerObj != null && !PlayerIsConnected(otherPlayerObj)) {
										continue;
									}
									//Skip the client's first player while it is being reset
									if (cInfo.forceReset && obj.GetID() == cInfo.players[0]) {
										continue;
									}

									//Create new subscription for currently unsubscribed objets, send create command to all clients on it.
									var sub = obj.GetCurrentSubscription();
									var objID = obj.GetID();
									if (sub == null) {
										sub = new ViewSubscription(this, ViewSubscription.Side.Server);
										sub.objectID = objID;
										subscriptions[objID] = sub;
										obj.SetSubscription(sub);
									}
									// With forceReset set, creates are sent again even for objects
									// the client already has.
									if (!sub.HasSubscriber(ID) || cInfo.forceReset) {
										//Now update this obj id's subscribers to know about new subscriber
										//First subscribe in the server knows client has reference to that object

										sub.AddSubscriber(ID);


										//Queue up new creation command for client(s)
										var createCommand = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
										createCommand.command = SubscriptionCommand.Type.Create;
										createCommand.itemType = obj.item.type;
										createCommand.id = objID;

										SetAsAllDirtyForSubscriber(createCommand, sub);
										commandList.Add(createCommand);
									}
								}
								cInfo.sentSectors.Add(nearbySectors[s]);
							}
						}
					}

					if (updates > 0) {
						System.Console.WriteLine("[CONTROLLER] Sending " + updates + " to client " + cInfo.steamID);
					}

                    //Add commands for updated objects
                    foreach (WorldObject obj in cInfo.dirtyChecks)
                    {
                        // Only objects whose sector was already sent to this client get a create
                        // here; others get one when their sector comes into range.
                        if (cInfo.sentSectors.Contains(WorldManager.SectorIndex(obj.GetPos())) && !obj.deleteFlag)
                        {
                            Player otherPlayerObj = obj as Player;
                            if (otherPlayerObj != null && !PlayerIsConnected(otherPlayerObj)) //If we're dealing with a player and they aren't connected
                                continue; // Bail out, we don't want to make ANY sort of update for this otherPlayerObj

							//Get Subscriptin if none exists for player, and add this player.
							var sub = obj.GetCurrentSubscription();
							var objID = obj.GetID();
							if (sub == null) {
								sub = new ViewSubscription(this, ViewSubscription.Side.Server);
								sub.objectID = objID;
								subscriptions[objID] = sub;
								obj.SetSubscription(sub);
							}

							//Only build command if this client isn't already subscribed. 
							if (!sub.HasSubscriber(ID)) {
								//Now update this obj id's subscribers to know about new subscriber
								//First subscribe in the server knows client has reference to that object
								sub.AddSubscriber(ID);

								//Queue up new creation command for client(s)
								var createCommand = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
								createCommand.command = SubscriptionCommand.Type.Create;
								createCommand.itemType = obj.item.type;
								createCommand.id = objID;

								SetAsAllDirtyForSubscriber(createCommand, sub);
								commandList.Add(createCommand);
							}
                        }
                    }
                    cInfo.dirtyChecks.Clear();
                    cInfo.forceReset = false;
					
					//Remove newly distant sectors
					for (int s = 0; s < destroySectors.Count; s++) {
						string index = GetCachedSectorIndex(destroySectors[s]);
						if (manager.SectorLoaded(index) != null && cInfo.sentSectors.Contains(destroySectors[s])) {
							cInfo.sentSectors.Remove(destroySectors[s]);
							foreach (FreeObject fObj in manager.GetSectorFreeObjects(destroySectors[s])) {
								var sub = fObj.GetCurrentSubscription();
								ulong subID = fObj.GetID();

									// Only subscribers by location are removed here, so
									// subscriptions kept for other reasons are left alone.
									if (sub != null && sub.HasLocationSubscriber(ID)) {
										sub.RemoveSubscriber(ID);

										//Make destruction command for client
										var deleteCommand = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
										deleteCommand.command = SubscriptionCommand.Type.Destroy;
										deleteCommand.itemType = fObj.item.type;
										deleteCommand.id = subID;
										commandList.Add(deleteCommand);
								}
								// A subscription with no subscribers left is removed from its
								// object, so the next scan creates a fresh one.
								if (sub != null && sub.NumSubscribers() == 0) {
									fObj.ClearSubscription();
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Lazy method to check if a player is actually still on the server
	/// </summary>
	/// <param name="p"></param>
	/// <returns></returns>
	bool PlayerIsConnected(Player p) {
		// Players owned by the host have networkID "local" and always count as connected.
		if (p.networkID == "local") {
			return true;
		}
		for(int i = 0; i < clients.Count; i++) {
			// A player only counts as connected if its owner is still a client and its player
			// number is within that client's player count.
			if(clients[i].steamID.ToString() == p.networkID && p.playerID < clients[i].players.Count) {
				return true;
			}
		}
		return false;
	}

    /// <summary>
    /// pool mah commands yo
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    private PoolableList<SubscriptionCommand> CommandsFromMessage(MemoryStream message)
    {
        PettingReader reader = new PettingReader(message, true);
        // A count is read first; if decoding fails midway the commands already read are kept and
        // the rest are dropped.
        int count = reader.ReadInt32();
        var commands = ObjectPool<PoolableList<SubscriptionCommand>>.TakeOrNew(() => new PoolableList<SubscriptionCommand>());
        try
        {
            for (int i = 0; i < count; i++)
            {
                var newCommand = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
                newCommand.Deserialize(reader);
                commands.Add(newCommand);
            }
        }catch(Exception e)
        {
            Debug.Log("[SERIALIZER] Exception in deserialization, throwing away rest of packet");
            Debug.LogException(e);
			UnityCrashAnalyticsTosser.AddToss(e);
		}
        return commands;
    }
	/// <summary>
	/// Returs the effective time at which the client would have a time value the same as the current server time. This value is used for stuff like signs, where clients need
	/// to have updating info which depends on the server time. Values are subject to change due to network conditions
	/// </summary>
	/// <returns></returns>
    public float GetTime()
    {
        if (isServer)
            return Time.time;
        return lastEstimatedTimeOffset + Time.time;
    }
    private void UpdateDirty()
    {
        for (int j = 0; j < clients.Count; j++)
        {
            ClientInfo client = clients[j];
            if (client.lastDirtyUpdate + serverDirtyRate <= Time.time)
            { 
                client.lastDirtyUpdate = Time.time;

                if (client.saveCommand != null)
                {
					// The save command goes first so save keys, including the time offset, are
					// applied before the object commands in the same bundle.
					client.commandLists.Insert(0, client.saveCommand);
                    client.saveCommand = null;
                }
                
				if(writer == null) {
					writer = new PettingWriter();
				}
				var dirtyCommands = client.commandLists;
                
                //Local client is always client 0, so skip it.
                if (j > 0)
                {
					//parallel bundle code
					chunkBuilder.Reset();
					for (int i = 0; i < dirtyCommands.Count; i++) {
						writer.SeekZero();
						SubscriptionCommand command = dirtyCommands[i];
						command.Serialize(writer);
						chunkBuilder.AddPiece(writer.backingStream);
					}
					chunkBuilder.Finish();
				}
				if(j == 0) {
                    //This should use the write commands stream so we don't have to W8 or something
					asyncProcessor.StartCoroutine(UpdateLocalClientSubscriptionsCoroutine(dirtyCommands, true));
				} else {
					if (SteamManager.Initialized) {
						//Send those bundles

						var buffs = chunkBuilder.GetAllWriters();
						for (int i = 0; i < buffs.Count; i++) {
							buffs[i].SteamSendReliable(client.steamID);
						}
					}
				}
                
                // The local list is handed to the coroutine, which returns it
                // and its commands to the pool itself; it must not be cleared here or the
                // coroutine would read an empty list.
                if(j == 0)
                {
                    // Immediately deallocate the old command list from the local client's perspective
                    client.commandLists = ObjectPool<PoolableList<SubscriptionCommand>>.TakeOrNew(() => new PoolableList<SubscriptionCommand>());
                }
                else
                {
                    // Remote lists were already serialized into chunks, so their commands can go
                    // back to the pool right away.
                    for (int i = 0; i < client.commandLists.Count; i++)
                        ObjectPool<SubscriptionCommand>.GiveBackToPool(client.commandLists[i]);
                    client.commandLists.Clear();
                }
                // Indices point into the list just emptied, so they must be reset together with it
                // or BuildDirty would write to stale slots.
                client.dirtyCommandIndices.Clear();
            }
        }
    }
    private void SetAsAllDirtyForSubscriber(SubscriptionCommand command, ViewSubscription subscription)
    {
		SubscriptionUpdate update = command.update;
        update.objID = subscription.objectID;
        update.updates = new List<SubscriptionPair>();

        foreach(var data in subscription.data)
        {
            SubscriptionPair newPair = ObjectPool<SubscriptionPair>.TakeOrNew(() => new SubscriptionPair());
            newPair.key = data.Key;
            newPair.obj = data.Value;
            update.updates.Add(newPair);
        }
        update.transformUpdate = true;
        update.pos = subscription.pos;
        update.rot = subscription.rot;
    }


	public void AddNewToSubscriptions(WorldObject world) {
		for (int j = 0; j < clients.Count; j++) {
            clients[j].dirtyChecks.Add(world);
		}
	}

    public void AddToDirtyList(ViewSubscription subscription, int key, object val, bool saveSubscription, bool transform)
    {
        // Save keys are merged into one pending command per client; a repeated key overwrites its
        // earlier value, so only the latest value per key is sent.
        if(saveSubscription && !transform)
        {
            for (int j = 0; j < clients.Count; j++)
            {
                ClientInfo client = clients[j];
                if (client.saveCommand == null)
                {
                    client.saveCommand = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
                    client.saveCommand.command = SubscriptionCommand.Type.UpdateSave;
                }
				//Seems like too much work for such a small save command
                var updates = client.saveCommand.update.updates;
                bool found = false;
                for(int i = 0; i < updates.Count; i++)
                {
                    if(updates[i].key == key)
                    {
                        found = true;
                        updates[i].obj = val;
                        break;
                    }
                }
                if(!found)
                {
                    SubscriptionPair newPair = ObjectPool<SubscriptionPair>.TakeOrNew(() => new SubscriptionPair());
                    newPair.key = key;
                    newPair.obj = val;
                    updates.Add(newPair);
                }
            }
            return;
        }

        //Get rid of invalid subscribers, build command for new location creation, and for dirty keys/pos/rot
        subscription.ClearSubscribers(missingCommands);
        // The position, rotation, key and value are kept in fields and read by the cached
        // delegates, so these fields are only valid during this call.
        if (transform) // call different functions to avoid needing heap allocated closures
        {
            buildingCommandPos = subscription.pos;
            buildingCommandRot = subscription.rot;
            subscription.ForSubscribers(buildDirtyTransform);
        }
        else
        {
            buildingCommandKey = key;
            buildingCommandVal = val;
            subscription.ForSubscribers(buildDirtyGeneral);
        }
    }
    /// <summary>
    /// Assumes clientID is in clients; if it is not, dirtyCommandIndices stays null and the lookup
    /// throws.
    /// </summary>
    private void BuildDirty(CSteamID clientID, ulong objectID, bool transform)
    {
        List<SubscriptionCommand> commandList = null;
        Dictionary<ulong, int> dirtyCommandIndices = null;
        int ind;
        for (int i = 0; i < clients.Count; i++)
        {
            if (clients[i].steamID == clientID)
            {
                commandList = clients[i].commandLists;
                dirtyCommandIndices = clients[i].dirtyCommandIndices;
                break;
            }
        }
        // One Update command per object per bundle: the first change records the command's index,
        // and later changes to the same object merge into it.
        if (!dirtyCommandIndices.TryGetValue(objectID, out ind))
        {
            var updateCommand = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
            updateCommand.command = SubscriptionCommand.Type.Update;
            updateCommand.update.objID = objectID;
            // The index is the list position before Add, e.g. with 3 commands queued the new one
            // is at index 3.
            dirtyCommandIndices[objectID] = commandList.Count;
            ind = commandList.Count;
            commandList.Add(updateCommand);
        }
        if (transform)
        {
            commandList[ind].update.transformUpdate = true;
            commandList[ind].update.pos = buildingCommandPos;
            commandList[ind].update.rot = buildingCommandRot;
        }
        else
        {
            List<SubscriptionPair> pairList = commandList[ind].update.updates;
            bool found = false;
            for (int i = 0; i < pairList.Count; i++)
            {
                if (pairList[i].key == buildingCommandKey)
                {
                    found = true;
                    pairList[i].obj = buildingCommandVal;
                    break;
                }
            }
            if (!found)
            {
                var newPair = ObjectPool<SubscriptionPair>.TakeOrNew(() => new SubscriptionPair());
                newPair.key = buildingCommandKey;
                newPair.obj = buildingCommandVal;
                pairList.Add(newPair);
            }
        }
    }

	/// <summary>
	/// Efficiently get the string index of a sector. Uses a cache, which we would need to watch memory closely
	/// if we add infinite world
	/// </summary>
	/// <param name="sector">A sector index</param>
	private string GetCachedSectorIndex(Vector2i sector) {
		if (cachedSectorIndices.TryGetValue(sector, out string res)) return res;
		res = sector.ToString();
		cachedSectorIndices[sector] = res;
		return res;
	}

	public ViewSubscription GetClientSubscription(ulong id)
    {
        ViewSubscription subscription;
        if (!clientSubscriptions.TryGetValue(id, out subscription))
        {
            return null;
        }
        return subscription;
    }
    public void AddPrediction(GameObject prediction, string key)
    {
		var predictionComp = prediction.AddComponent<ClientPredictionTimeout>();
		predictionComp.controller = this;
		predictionComp.key = key;
		// Predictions remove themselves after 5 seconds unless a matching Create claims them.
		predictionComp.timeout = 5f;

		AddPrediction(key, prediction);
	}
	public void AddPrediction(string key, GameObject val)
	{
		clientSidePredictions[key] = val;
	}
	public void RemovePrediction(string key)
	{
		clientSidePredictions.Remove(key);
	}
	public string ClientPredictionKeyFromIndex(int index) {
		// Keys take the form "player-index", e.g. player 42 with index 3 gives "42-3"; this needs
		// at least one local player.
		return localClient.players[0] + "-" + index;
    }
    public static string ClientPredictionKeyFromIndex(ulong player, int index)
    {
        return player + "-" + index;
    }

    private IEnumerator UpdateLocalClientSubscriptionsCoroutine(PoolableList<SubscriptionCommand> commands, bool useStopwatch = false)
    {
        var frameCount = Time.renderedFrameCount;
		clientSubscriptions = clientSubscriptions ?? new Dictionary<ulong, ViewSubscription>();
        
        int commandCount = commands.Count;
		for (int z = 0; z < commandCount; z++) {
			if (commands[z].command == SubscriptionCommand.Type.Create) { create_sum++; }
		}
		int i = 0;
        while (i < commandCount)
        { 
            var command = commands[i];
            switch (command.command)
            {
                case SubscriptionCommand.Type.Disconnect: {
                        overlord.EndClient();
						yield return null;
                        break;
			    }
				case SubscriptionCommand.Type.Create: {
						//Bail if we've already not built an object. 
						if (doNotBuild.Contains(command.id)) {
							doNotBuild.Remove(command.id);
						} else {
							//Not ready
							while (useStopwatch && overlord.timingStopwatch.ElapsedMilliseconds > 4) {
								yield return new WaitForEndOfFrame();
							}

							//Ready
							create_made++;

							if (useStopwatch) overlord.timingStopwatch.Start();
							try {
								//Initialize the view subscription for this object
								ViewSubscription newView = new ViewSubscription(this, ViewSubscription.Side.Client);
								newView.objectID = command.id;

								//Get the correct prefab for the world object
								Item item = ItemDatabase.singleton.ItemFromType(command.itemType);
								// A Create for an unknown item type is logged and dropped; the
								// command still goes back to the pool below.
								if (item == null) {
									Debug.LogError("Item not found for type " + command.itemType + " on item id " + command.id);
									if (useStopwatch) overlord.timingStopwatch.Stop();
									break;
								}

								//Set initial pos, rot, and data
								newView.pos = command.update.pos;
								newView.rot = command.update.rot;
								//UpdateKeys has some weird string marshalling
								if (command.update != null)
									newView.UpdateKeys(command.update.updates);

								if (item == ItemDatabase.singleton.playerItem) {
									//Handle creation of remote player
									bool localPlayer = true;

									if (SteamManager.Initialized) {
										string Nid = "";
										newView.TryGetObjectKey("Nid", out Nid);
										// The host names its own players "local"; a guest matches
										// its own Steam ID, which is how the local player object
										// gets reused instead of spawning a remote copy.
										if (isServer)
											localPlayer = Nid == "local";
										else
											localPlayer = Nid == SteamUser.GetSteamID().ToString();
									}
									if (!localPlayer) {// Remote players use their addressor's data to make it's UUV representation
										newView.representing = _viewerFactory.Create(item);
									} else {
										// Handle local player creation, what could go wrong, right? :D										
										newView.representing = player.GetGameObject();

										//Ensure views that subscribe to the local player get the proper subscription.
										this.localPlayerSubscription = newView;
										for (int j = 0; j < localPlayerSubscribers.Count; j++) {
											localPlayerSubscribers[j].SetSubscription(this.localPlayerSubscription);
										}

										if (!isServer) {
											localClient.players.Add(command.id);
										}
									}
									Debug.Log("[CONTROLLER] Player made: " + newView.representing.name);
								} else {
									bool foundPrediction = false;
									// If the create carries a prediction key we already showed,
									// that object is reused, and its timeout is removed so it is
									// not deleted.
									if (newView.TryGetObjectKey(ClientPredictionIDKey, out string pKey) && clientSidePredictions.TryGetValue(pKey, out newView.representing)) {
										foundPrediction = true;
										UnityEngine.Object.Destroy(newView.representing.GetComponent<ClientPredictionTimeout>());
									}
									if (!foundPrediction) {
										newView.representing = _viewerFactory.Create(item);
									}
								}

								//Add view to subscriptions
								clientSubscriptions[command.id] = newView;

								//Setup references between the gameobject and viewsubscription
								var components = newView.representing.GetComponents<IViewObject>();
								if (components != null) {
									foreach (var view in components) {
										view.SetSubscription(newView);
										view.UpdateView();
									}
								}
								if (item != ItemDatabase.singleton.playerItem) {
									Animator[] animators = newView.representing.GetComponentsInChildren<Animator>();
									if (animators.Length > 0) {
										var cullingRequester = newView.representing.AddComponent<CullingGroupRequester>();
										cullingRequester.toggled =
											animators
											.Where((a) => a.GetComponent<DontCullAnimator>() == null)
											.ToArray();
										cullingRequester.toggledColliders = new Collider[0];
									}
								}
							} catch (Exception e) {

								System.Console.WriteLine("[CLIENT] Creation Exception:\n" + e);
								Debug.LogException(e);
								UnityCrashAnalyticsTosser.AddToss(e);
							}
							if (useStopwatch) overlord.timingStopwatch.Stop();
						}
		                break;
	                }
                case SubscriptionCommand.Type.Update:
                    {
                        try
                        {
                            ViewSubscription clientSubscription;
                            SubscriptionUpdate updater = command.update;
                            if (clientSubscriptions.TryGetValue(updater.objID, out clientSubscription))
                            { 
                                if (command.update.transformUpdate)
                                {
                                    clientSubscription.pos = command.update.pos;
                                    clientSubscription.rot = command.update.rot;
                                }
                                clientSubscription.UpdateKeys(updater.updates);
                            }
                        }
                        catch(Exception e)
                        {
                            System.Console.WriteLine("[CLIENT] Update Exception " + e);
                            Debug.LogException(e);
							UnityCrashAnalyticsTosser.AddToss(e);
						}
                        break;
					}
                case SubscriptionCommand.Type.UpdateSave:
                    {
                        try
                        {
                            SubscriptionUpdate updater = command.update;
                            if (updater != null)
                            {
                                saveSubscription.UpdateKeys(updater.updates);
                            }
                            int numUpdates = updater.updates.Count;
                            // SaveTime is matched by string hash, since that is how keys are
                            // stored; the offset is server save time minus local time.
                            int saveTimeHash = ViewSubscription.KeyHash("SaveTime");
                            for (int j = 0; j < numUpdates; j++)
                            {
                                if (updater.updates[j].key == saveTimeHash)
                                {
                                    float saveDub;
                                    this.saveSubscription.TryGetStructKey("SaveTime", out saveDub);
                                    lastEstimatedTimeOffset = saveDub - Time.time;
                                    break;
                                }
                            }
                        }catch(Exception e)
                        {
                            Debug.LogError("Exception in Destruction code!\n" + e.ToString());
                        }
						break;
					}
                case SubscriptionCommand.Type.Destroy: {
                        if (clientSubscriptions.TryGetValue(command.id, out ViewSubscription destructionSubscription))
                        {
                            clientSubscriptions.Remove(command.id);
                            List<IDestructionRequester> requesters; // Do new request only shares references with this list, meaning it will send a notice to any soon to be broken destructables
                            if (destructionRequesters.TryGetValue(command.id, out requesters))
                            {
                                for (int r = 0; r < requesters.Count; r++)
                                {
                                    try
                                    {
                                        requesters[r].ObjectDestroyed(command.id);
                                    }
                                    catch (Exception e)
                                    {
                                        Debug.LogError("Exception in Destruction code!\n" + e.ToString());
                                    }
                                }
                                destructionRequesters.Remove(command.id);
                            }
                            // If not, safe destroy it immediately
                            if (!(destructionSubscription.TryGetStructKey("WoDh", out bool destoryHide) && destoryHide))
                            {
                                var viewer = destructionSubscription.representing.GetComponent<WorldObjectViewer>();
                                if (viewer != null)
                                {
                                    try
                                    {
                                        viewer.ResetView();
                                    }
                                    catch (Exception e)
                                    {
                                        Debug.LogError("Exception in Destruction code!\n" + e.ToString());
                                    }
                                }
                                GameObject.Destroy(destructionSubscription.representing);
                            }
                        }
                        else
                        {
                            doNotBuild.Add(command.id);
                        }
                        // Otherwise we haven't created it locally yet, so store it in doNotBuild Set to avoid making it where possible
                        break;
					}
            }
			// Every command goes back to the pool after handling, even ones that failed, so the
			// list cannot be used after this coroutine runs.
			ObjectPool<SubscriptionCommand>.GiveBackToPool(command);
			i++;
		}
		ObjectPool<PoolableList<SubscriptionCommand>>.GiveBackToPool(commands);
        yield return null;
    }

    public void RequestDestructionNotice(IDestructionRequester requester, ulong worldObject)
    {
        List<IDestructionRequester> requesters;
        if (!destructionRequesters.TryGetValue(worldObject, out requesters))
        {
            requesters = new List<IDestructionRequester>();
            destructionRequesters[worldObject] = requesters;
        }
        if (!requesters.Contains(requester))
            requesters.Add(requester);
    }
    public void UnrequestDestructionNotice(IDestructionRequester requester, ulong worldObject)
    {
        List<IDestructionRequester> requesters;
        if (destructionRequesters.TryGetValue(worldObject, out requesters))
        {
            // The entry is removed once its last requester is gone, so empty lists do not pile up.
            if (requesters.Contains(requester))
                requesters.Remove(requester);
            if (requesters.Count == 0)
                destructionRequesters.Remove(worldObject);
        }
    }

    public void Tick()
    {
        if (isServer)
        {
			//Send ticks less often
			if (lastTick + tickInterval <= Time.time) {
                manager.Tick();
                lastTick = Time.time;
            }
            manager.Update(Time.time, Time.deltaTime);
            UpdateClientSubscriptions();
            UpdateDirty();
            // Server time is put into the save every tick, so guests keep correcting their offset
            // for GetTime.
            this.saveSubscription.SetKey("SaveTime", manager.GetSave().currentTime, false);
        }

        //Now that the game state is updated, check to see if objects marked for deletion should be restored
        UpdateDestroyPredictions();

        if (SteamManager.Initialized) {

            //Read chunked messages, if all read send them to a function that's basically the same no matter what

			if (rawMessage == null) {
				rawMessage = new byte[65536];
			}
			if (messageStream == null) {
				messageStream = new MemoryStream();
			}
			// One shared buffer, grown when a packet is larger, is reused for every packet, and the stream is rewound
			// and truncated before each copy, so a command list built from it must be fully read
			// before the next packet.
			while (SteamNetworking.IsP2PPacketAvailable(out uint messageSize)) {
				if (messageSize > rawMessage.Length) {
					rawMessage = new byte[messageSize];
				}
				byte[] rawMessageBytes = rawMessage;
				if (SteamNetworking.ReadP2PPacket(rawMessageBytes, messageSize, out messageSize, out CSteamID clientID)) {
					messageStream.Seek(0, SeekOrigin.Begin);
					messageStream.SetLength(0);
					messageStream.Write(rawMessageBytes, 0, (int)messageSize);

					if (isServer) {
						// On the server, packets from ourselves or from anyone not in the lobby
						// are dropped before they can add a client entry.
						if (clientID == SteamUser.GetSteamID() || !IsLobbyMember(clientID)) {
							Debug.Log("[NETWORKING] Ignoring packet from user not in lobby " + clientID);
							continue;
						}
						//Make sure our client is in our client list for local command purposes.
						ClientInfo cInfo = EnsureClientInList(clientID);

						PettingReader reader = new PettingReader(messageStream, true);
						// Every client packet starts with a type byte and a ulong; type 0 asks for
						// a new player and its ulong is the local player number.
						byte type = reader.ReadByte();
						ulong data = reader.ReadUInt64();
						//Look into Type codes for clarification

						//Ping new player type;
						if (type == 0) {
							// The player number is cast to int below, so values above int.MaxValue
							// are rejected rather than wrapping to a negative number.
							if (data > int.MaxValue) {
								Debug.Log("[NETWORKING] Invalid player number from " + clientID);
								continue;
							}
							// A fresh full copy of the save data is queued for this client, so a
							// joining guest gets every save key and not just later changes.
							cInfo.saveCommand = ObjectPool<SubscriptionCommand>.TakeOrNew(SubscriptionCommand.Init);
							cInfo.saveCommand.command = SubscriptionCommand.Type.UpdateSave;
							SetAsAllDirtyForSubscriber(cInfo.saveCommand, _saveSubscription);

							RequestNewPlayerServer((int)data, false, clientID);
						} else {
							// Any other type goes to the manager from the start of the packet, so
							// the manager reads the type byte and payload itself.
							reader.SeekZero();
							manager.PlayerRequest(reader);
						}
					} else {
						// A guest only accepts packets from the lobby's game server; anything else
						// is dropped.
						if (clientID != serverID) {
							Debug.Log("[NETWORKING] Ignoring packet from non-server user " + clientID);
							continue;
						}
						uint clientSize = messageSize;
						PoolableList<SubscriptionCommand> commands = CommandsFromMessage(messageStream);

						//Client side, handle a command at a time in a coroutine so we don't crash when the server is overwhelming
						asyncProcessor.StartCoroutine(UpdateLocalClientSubscriptionsCoroutine(commands, true));
					}
				}
			}
        }
    }
    #region Raw Network Methods

	/// <summary>
	/// Returns null for a code past the end of the table instead of throwing, so callers reading
	/// untrusted bytes must check the result.
	/// </summary>
	public static Type GetTypeFromCode(byte code)
    {
        if (code >= SerializerTypeLookup.Length)
        {
            Debug.Log($"[SERIALIZER] Invalid type code {code} encountered.");
            return null;
        }
        return SerializerTypeLookup[code];
    }

	public static Type GetTypeFromCodeIncludingBoxed(byte code)
    {
        Type type = GetTypeFromCode(code);
        // A code past the end gives null here and this line throws; primitive types come back as
        // their Nullable form so boxed values can be told apart.
        if (type.IsPrimitive)
        {
            return typeof(Nullable<>).MakeGenericType(type);
        }
        return type;
    }

	/// <summary>
	/// Linear search over the table; a type not listed throws, so every value a subscription holds
	/// must use a listed type.
	/// </summary>
	public static byte GetCodeFromType(Type type)
    {
        for (int i = 0; i < SerializerTypeLookup.Length; i++)
            if (SerializerTypeLookup[i] == type)
                return ((byte)i);
        throw new Exception($"Bad type {type} given to type code lookup");
    }
	#endregion

	/// <summary>
	/// Wire codes are indexes into this array, so reordering or inserting types changes the meaning
	/// of every saved value and every packet; new types only go at the end.
	/// </summary>
	public static Type[] SerializerTypeLookup = 
    {
        //order of types just shouldn't change to avoid messing up SaveVersion and the versions sent in packages
        typeof(int), //makes sense, int is by far the most common type
        typeof(string), //nullable
        typeof(byte),
        typeof(bool),
        typeof(float),
        typeof(double),
        typeof(List<int>), //entered the wrong way on accident, but eh.. maybe convenient
        typeof(Player.ItemQueuePair),
        typeof(v3),
        typeof(v2),
        typeof(quat),
        typeof(Vector4i),
        typeof(ulong),
        typeof(ulong[]),
        typeof(InventoryItem),
        typeof(ItemStack),
        typeof(int[]),
        typeof(v3[]),
        typeof(TypedInventory),
        typeof(UnboundedInventory),
        typeof(SimpleInventory),
		typeof(CrateInventory),
		typeof(PipeInventory),
		typeof(InputOutputInventory),
		typeof(Vector3i),
		typeof(Vector2i),
		typeof(FreeMovementNode.SavedConnection[]),
		typeof(SmelterInventory),
		typeof(PetAssemblerInventory),
		
		
		//Don't forget to add any new serialized types to the listing in Version.cs!
	};

	public void GivePlayerItems(Item item, int count)
    {
        if (isServer)
        {
            Player player0 = manager.GetWorldObject(localClient.players[0]) as Player;
            var inv = player0.GetInventory();
            inv.PushItem(item.inventoryItem, count, true);
        }
    }

	public void GiveCoins(int coins)
	{
		if (isServer)
		{
			manager.GetSave().coinCount += coins;
		}
	}

	public void AddLocalPlayerViewer(IViewObject view)
    {
        localPlayerSubscribers.Add(view);
        if (localPlayerSubscription != null)
        {
            view.SetSubscription(localPlayerSubscription);
        }
    }
	public void AddSaveViewer(IViewObject view) {
		saveSubscribers.Add(view);
		if (saveSubscription != null) {
			view.SetSubscription(saveSubscription);
		}
	}

	#region Save Analytics
	public byte[] ReportingGetSaveData()
    {
        var container = manager.GetSave();
        var memStream = new MemoryStream();
        //Unique Id technique from https://docs.unity3d.com/ScriptReference/SystemInfo-deviceUniqueIdentifier.html
        container.SaveToStream(SystemInfo.deviceUniqueIdentifier, memStream);
        return memStream.ToArray();
    }
    #endregion

	/// <summary>
	/// Gets the correct line manager for a subscription.
	/// At the time of writing all of our lines are serverside,
	/// and when they move we replicate the positions of line nodes
	/// enough so for those nodes so that they are reinstanced client-side,
	/// meaning we don't have to worry about any replication code in the line managers.
	/// </summary>
	/// <param name="sub"></param>
	/// <returns></returns>
	public LineSegmentManager GetLineManagerForSub(ViewSubscription sub) {
		if (isServer) {
			return manager.lines;
		} else {
			return localLines;
		}
	}
}
