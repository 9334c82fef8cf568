/*
 * Unity component that shows the local player's build queue as icons under constructingLayout and
 * fills in the front icon's progress each frame. UpdateView reconciles the icons with the queue
 * index list that Player publishes: new indices get an icon and a sound, and indices no longer
 * listed lose theirs. Update then reads the front entry's start time and the build multiplier to
 * drive its progress mesh.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using TMPro;

public class PlayerConstructionObserver : MonoBehaviour, IViewObject
{
	[Serializable]
	public class Settings
	{
		public AudioGroup constructionStarted;
		public AudioGroup addToConstruction;
		public GameObject constructingIconPrefab;
	}

	public Transform constructingLayout;
	public bool reverseOrder;
	
	private WorldController controller;
	private Settings settings;
	private ViewSubscription subscription;

	[Inject]
	public void Setup(Settings settings, WorldController controller)
	{
		this.controller = controller;
		this.settings = settings;
	}

	public void Start()
	{
		controller.AddLocalPlayerViewer(this);
	}

	public void SetSubscription(ViewSubscription subscription)
	{
		this.subscription = subscription;
		subscription.RequestViewUpdate(this);
	}

	public ViewSubscription GetSubscription()
	{
		return subscription;
	}

	public void ResetView()
	{
	}

	private readonly Dictionary<int, GameObject> queueMap = new Dictionary<int, GameObject>();
	
	public void UpdateView()
	{
		List<int> queues = (List<int>)subscription.GetKey(Player.QueueList);

		if (queues != null)
		{
			for (int i = 0; i < queues.Count; i++)
			{
				int queueIndex = queues[i];

				// Indices whose entry key cannot be read yet get no icon in this pass.
				if (subscription.TryGetStructKey<Player.ItemQueuePair>(Player.QueuePrefix + queueIndex,
					out Player.ItemQueuePair queuePair))
				{
					Item item = ItemDatabase.singleton.ItemFromType(queuePair.itemType);
					// queueMap is keyed by queue index, which Player never reuses, so existing
					// icons are left as they are.
					if (!queueMap.TryGetValue(queueIndex, out GameObject element))
					{
						// The first icon added while none is shown plays the construction-started
						// sound; any later addition plays the add sound.
						if (queueMap.Count == 0)
						{
							AudioGroupSystem.fxSystem.PlayUIFXGroup(settings.constructionStarted, transform);
						}
						else
						{
							AudioGroupSystem.fxSystem.PlayUIFXGroup(settings.addToConstruction, transform);
						}
						
						element = Instantiate(settings.constructingIconPrefab, constructingLayout, false);
						if (reverseOrder)
						{
							element.transform.SetAsFirstSibling();
						}
						
						element.GetComponent<ItemDisplay>().SetItem(item);
						queueMap[queues[i]] = element;
					}
				}
			}
			
			// The matches are copied to an array first, because removing from queueMap while
			// enumerating it directly would throw.
			foreach (var kv in queueMap.Where(kv => !queues.Contains(kv.Key)).ToArray())
			{
				queueMap.Remove(kv.Key);
				Destroy(kv.Value);
			}
		}
	}
	
	void Update()
	{
		if (subscription == null)
		{
			return;
		}
		
		List<int> queues = (List<int>)subscription.GetKey(Player.QueueList);

		if (queues == null)
			return;

		if (queues.Count > 0)
		{
			UpdateProgress(queues[0]);
		}
	}
	
	void UpdateProgress(int queueIndex)
	{
		if (!subscription.TryGetStructKey<Player.ItemQueuePair>(Player.QueuePrefix + queueIndex, out Player.ItemQueuePair queuePair))
		{
			return;
		}
		
		if (queueMap.TryGetValue(queueIndex, out GameObject element))
		{
			Item item = ItemDatabase.singleton.ItemFromType(queuePair.itemType);
			
			subscription.TryGetStructKey(Player.PlayerBuildMultiplier, out float multiplier);

			// Progress is elapsed time over smeltTime times the multiplier, passed on without
			// clamping. An entry started 3 units ago with smeltTime 4 and multiplier 0.5 gives
			// 1.5.
			float progress = (controller.GetTime() - queuePair.startTime) / (item.smeltTime*multiplier);
		
			element.GetComponentInChildren<CircleProgressMesh>().SetProgress(progress);
		}
	}
}
