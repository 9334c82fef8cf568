using UnityEngine;
using Zenject;
using System;

public class ClientManager
{
	WorldManager worldManager;

	/// <summary>
	/// Called by Zenject when the instance is injected.
	/// </summary>
	[Inject]
	public void Inject(WorldManager worldManager)
	{
		this.worldManager = worldManager;
	}

	/// <summary>
	/// Always yields 0, whatever id is passed.
	/// </summary>
	public void DetermineClientID(string id, out int clientID)
    {
		// For now, everything thats not the server is the god client
		clientID = 0;
	}

	/// <summary>
	/// These three methods have no effect.
	/// </summary>
	public void AddPlayerToClient(int clientID, UInt64 player)
    {
	}

	public void DisconnectClient(int clientID)
    {

    }

	public void ConnectClient(int clientID)
    {

    }
}
