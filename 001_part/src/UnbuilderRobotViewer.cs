/*
 * Presents the collector robot on the client. Its Update pulls added objects toward the robot,
 * shrinking and spinning them, and times out the sucking effect. UpdateView reacts to the
 * published beep, sucking and driving values by comparing them with the last values seen, so each
 * change fires its events once. It also turns a crate stack into full, empty and fullness events.
 * A local interaction predicts the beep straight away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class UnbuilderRobotViewer : WorldObjectViewer, IInteractPrediction
{
	public void AddToManaged(GameObject toSuck)
	{
		this.managedObjects.Add(toSuck);
	}

	private void Update()
	{
		for (int i = 0; i < this.managedObjects.Count; i++)
		{
			// Destroyed objects turn null, so they are dropped and i is stepped back so that no
			// entry is skipped.
			if (this.managedObjects[i] == null)
			{
				this.managedObjects.RemoveAt(i);
				i--;
			}
			else
			{
				GameObject gameObject = this.managedObjects[i];
				Vector3 offset = gameObject.transform.position - base.transform.position;
				float distance = offset.magnitude;
				// Speed and scale both come from curves of the current distance to the robot.
				float velocity = this.velocityCurve.Evaluate(distance);
				float scale = this.scaleCurve.Evaluate(distance);
				gameObject.transform.position = Vector3.MoveTowards(gameObject.transform.position, base.transform.position, velocity * Time.deltaTime);
				gameObject.transform.localScale = Vector3.one * scale;
				// Seeding with the object's instance ID gives each object the same random axis
				// every frame, so it spins steadily rather than jittering.
				UnityEngine.Random.InitState(gameObject.GetInstanceID());
				gameObject.transform.rotation *= Quaternion.AngleAxis(this.rotationSpeed * Time.deltaTime, UnityEngine.Random.onUnitSphere);
				if (distance < 0.1f)
				{
					UnityEngine.Object.Destroy(gameObject);
					this.managedObjects.RemoveAt(i);
					i--;
				}
			}
		}
		// The sucking state ends once no new sucking timestamp has arrived for suckingAnimTimeout.
		if (this.isSucking && this.controller.GetTime() - (double)this.prevSucking > (double)this.suckingAnimTimeout)
		{
			this.isSucking = false;
			this.onNotSucking.Invoke();
			this.groupPlayer.source.Stop();
		}
	}

	public override void UpdateView()
	{
		base.UpdateView();
		float lastBeep;
		// Only a beep timestamp newer than the last one seen replays the beep.
		if (this.subscription.TryGetStructKey<float>("unbuilder_beeped", out lastBeep) && lastBeep > this.prevBeep)
		{
			this.prevBeep = lastBeep;
			this.Beep();
		}
		float lastSucking;
		if (this.subscription.TryGetStructKey<float>("unbuilder_isSucking", out lastSucking) && lastSucking > this.prevSucking)
		{
			this.prevSucking = lastSucking;
			this.isSucking = true;
			this.onSucking.Invoke();
			this.groupPlayer.PlayAudioGroup(this.suckingGroup, true);
		}
		bool driving;
		if (this.subscription.TryGetStructKey<bool>("unbuilder_driven", out driving) && this.prevDriving != driving)
		{
			this.prevDriving = driving;
			if (driving)
			{
				this.onManualDrive.Invoke();
				AudioGroupSystem.fxSystem.PlayFXGroup(this.onManualDriveGroup, base.transform.position, 0f, 1f, 0f);
			}
			else
			{
				this.onAutomatedDrive.Invoke();
				AudioGroupSystem.fxSystem.PlayFXGroup(this.onAutomatedDriveGroup, base.transform.position, 0f, 1f, 0f);
			}
		}
		if (this.targetStack == null)
		{
			this.targetStack = "inv0";
		}
		ItemStack itemStack;
		if (this.subscription.TryGetStructKey<ItemStack>(this.targetStack, out itemStack))
		{
			// onEmpty fires whenever the stack is below max, not only at zero.
			if (itemStack.currentCount < itemStack.maxSize)
			{
				this.onEmpty.Invoke();
			}
			else
			{
				this.onFull.Invoke();
			}
			// For 30 of 50 the fullness is 0.6. The quotient is used only when maxSize is
			// positive, and 0 is sent otherwise.
			float fullness = (float)itemStack.currentCount / (float)itemStack.maxSize;
			if (itemStack.maxSize > 0)
			{
				this.fullnessChanged.Invoke(fullness);
				return;
			}
			this.fullnessChanged.Invoke(0f);
			return;
		}
		else
		{
			this.fullnessChanged.Invoke(0f);
			this.onEmpty.Invoke();
		}
	}

	public override void InteractPrediction(ViewSubscription other)
	{
		this.Beep();
	}

	private void Beep()
	{
		// The local time plus 0.1 becomes the last-seen beep, so the server's echo of this beep is
		// not played twice.
		this.prevBeep = (float)(this.controller.GetTime() + 0.1f);
		AudioGroupSystem.fxSystem.PlayFXGroup(this.beepGroup, base.transform.position, 0f, 1f, 0f);
		this.onBeep.Invoke();
	}

	/// <summary>
	/// Lets the editor preview the fullness visuals from fullnessTester.
	/// </summary>
	private void OnValidate()
	{
		this.fullnessChanged.Invoke(this.fullnessTester);
	}

	public AudioGroupPlayer groupPlayer;

	[Header("Sucking Visuals")]
	public AudioGroup suckingGroup;

	public float suckingAnimTimeout;

	public UnityEvent onSucking;

	public UnityEvent onNotSucking;

	[Header("Beep beep")]
	public AudioGroup beepGroup;

	public UnityEvent onBeep;

	[Header("Driving")]
	public AudioGroup onManualDriveGroup;

	public AudioGroup onAutomatedDriveGroup;

	public UnityEvent onManualDrive;

	public UnityEvent onAutomatedDrive;

	[Header("Fullness visuals")]
	public UnityEvent onFull;

	public UnityEvent onEmpty;

	[SerializeField]
	public UnbuilderRobotViewer.FloatEvent fullnessChanged;

	[Range(0f, 1f)]
	public float fullnessTester;

	[Header("Old pickup animation parameters")]
	public AnimationCurve scaleCurve;

	public AnimationCurve velocityCurve;

	public float rotationSpeed;

	public const string SKEY_SuckedPrefix = "URSP";

	public const string SKEY_LastBeeped = "unbuilder_beeped";

	public const string SKEY_Driving = "unbuilder_driven";

	public const string SKEY_LastSucking = "unbuilder_isSucking";

	private string targetStack;

	private float prevBeep;

	private float prevSucking;

	private bool prevDriving;

	private bool isSucking;

	private readonly List<GameObject> managedObjects = new List<GameObject>();

	[Serializable]
	public class FloatEvent : UnityEvent<float>
	{
		public FloatEvent()
		{
		}
	}
}
