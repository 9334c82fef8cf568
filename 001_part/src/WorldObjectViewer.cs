/*
 * Shows one world object on the client, driven by a ViewSubscription. SetSubscription reads the
 * item type and places the object at the subscribed pose or under a "freeParent" object. It may
 * start a ballistic launch from an "FsP" start point, and it adds a PositionFollower when settings
 * are given. UpdateView then handles each change: viewer-side destruction, follower sound
 * overrides, new launches, pose updates and parent changes. While currentlyLaunching is set, pose
 * updates are held back and the follower is off. The launch coroutine ends by handing control back
 * to the follower and playing a particle puff.
 */
using UnityEngine;
using Zenject;
using Valve.VR.InteractionSystem;
using System.Collections;

public class WorldObjectViewer : MonoBehaviour, IViewObject {

	protected WorldController controller;
	PlacementSystem.Settings placementSettings;

	public PositionFollowerSettings positionFollowerSettings;
	/// <summary>
	/// When set, only this child flies during a launch. It is detached from its parent for the
	/// flight and reattached afterwards, while the root is placed at the destination at once.
	/// </summary>
	public Transform ballisticsTransform;
	/// <summary>
	/// Behaviours switched off for the flight and back on when it lands.
	/// </summary>
	public MonoBehaviour[] disableOnBallistics;

	[Inject]
	public void Setup(WorldController controller, PlacementSystem.Settings placementSettings){
		this.controller = controller;
		this.placementSettings = placementSettings;
	}

	//item properties
	[HideInInspector]
	public Item item;
	[HideInInspector]
	public ulong objectID;

	public ViewSubscription subscription;

	Vector3 targetPos;
	Quaternion targetRot;
	v3 startPos;


	//free-parenting
	ulong parent;
	Transform parentTransform;

	//follower
	PositionFollower follower;

	//partly controlled by world message
	int audioFollowerGroupOverride = -1;

	//Small scale motion control
	const float pokeTime = 0.18f;
	/// <summary>
	/// The jitter offset is a random direction times sin(time × 180 rad/s) × 0.06, so it never
	/// exceeds 0.06 units; it lasts 0.18 seconds.
	/// </summary>
	const float pokeFrequency = 180;
	const float pokeMagnitude = 0.06f;
	Coroutine pokeRoutine;

	bool currentlyLaunching;

	public virtual void SetSubscription(ViewSubscription subscription){
		this.subscription = subscription;
		objectID = subscription.objectID;
		int itemType;
		if(subscription.TryGetStructKey(WorldObject.SKEY_Item, out itemType)){
			item = ItemDatabase.singleton.ItemFromType(itemType);
		}

		//starting position
		//free parenting
		if(subscription.TryGetStructKey("freeParent", out parent)){
			var subscribedParent = controller.GetClientSubscription (parent);
			if(subscribedParent == null){
				StartCoroutine(ParentHookupCheck());
			}else{
				SetParent(parent, subscribedParent, true);
			}
		}else{
			transform.position = subscription.pos;
			transform.rotation = subscription.rot.quaternion;
		}

		//starting position
		float time;
		// A launch plays only if its start time is less than 20 seconds older than
		// controller.lastTime. With lastTime 130 and FsT 100 the gap is 30, so the object is just
		// placed.
		if(subscription.TryGetStructKey("FsP", out startPos) && subscription.TryGetStructKey("FsT", out time) && (controller.lastTime - time < 20f)){
			v3 listenPos = subscription.pos;
			quat listenRot = subscription.rot;
			StartCoroutine(StartingMovement(startPos, listenPos, listenRot));
		}

		subscription.RequestViewUpdate(this);

		//position follower
		if(positionFollowerSettings != null){
			follower = gameObject.AddComponent<PositionFollower>();
			follower.SetSettings(positionFollowerSettings);
			follower.targetPos = subscription.pos;
			follower.targetRot = subscription.rot.quaternion;
			// StartCoroutine runs StartingMovement up to its first yield, so currentlyLaunching is
			// already true here and the new follower starts disabled. The launch re-enables it on
			// landing, since by then follower is set.
			follower.enabled = !currentlyLaunching;
		}
	}

	/// <summary>
	/// The subscribed pos and rot are applied as local values under the parent, or as world values
	/// when no parent is found. A ParentingPositionOffset on the parent's object redirects to its
	/// actualParent.
	/// </summary>
	void SetParent(ulong newParent, ViewSubscription parentSub = null, bool initialHookup = false){
		parent = newParent;
		if(parentSub == null){
			parentSub = controller.GetClientSubscription(parent);
		}
		if(parentSub != null){
			var storeContainers = parentSub.representing.GetComponent<ParentingPositionOffset>();
			if(storeContainers != null){
				parentTransform = storeContainers.actualParent;
			}else{
				parentTransform = parentSub.representing.transform;
			}
		}else{
			parentTransform = null;
		}

		//apply picked up
		transform.SetParent(parentTransform);
		transform.localPosition = subscription.pos;
		transform.localRotation = subscription.rot.quaternion;

		// On any later parent change, every IKillOnParentChange component is destroyed;
		// implementers must be MonoBehaviours for the cast.
		if(!initialHookup){
			var killOnParent = GetComponents<IKillOnParentChange>();
			foreach(var k in killOnParent){
				Destroy((MonoBehaviour)k);
			}
		}
	}

	/// <summary>
	/// Keeps looping until SetParent fills parentTransform.
	/// </summary>
	IEnumerator ParentHookupCheck(){
		//look for it
		WaitForEndOfFrame frameWait = new WaitForEndOfFrame();
		while(parentTransform == null){
			var subscribedParent = controller.GetClientSubscription (parent);
			if(subscribedParent != null){
				//set parent and end this
				SetParent(parent, subscribedParent, true);
			}else{
				//still looking else where.
				yield return frameWait;
			}
		}
	}

	/// <summary>
	/// useCurrentRotation keeps the orientation the object already has when the flight starts.
	/// </summary>
	IEnumerator StartingMovement(v3 starting, v3 target, quat endRot, bool useCurrentRotation = false){
		currentlyLaunching = true;
		if(follower != null){
			follower.enabled = false;
		}

		//ballistic movement!
		Vector3 randomAxis = Random.onUnitSphere;

		Transform targetTransform = transform;
		Transform oldBallisticsParent = null;

		//for the times when we want to look independent for a bit
		if(ballisticsTransform != null){
			// With a ballistics child, the flight target is shifted by the child's offset from the
			// root, so the child lands where it would sit relative to the root at the destination.
			// endRot is combined with the child's rotation in the same way.
			v3 ballisticDelta = (v3)((ballisticsTransform.position) - transform.position);

			transform.rotation = Quaternion.identity;

			Quaternion ballisticRot = ballisticsTransform.rotation;

			v3 actualTarget = target;
			target = target + ballisticDelta;
			targetTransform = ballisticsTransform;

			oldBallisticsParent = ballisticsTransform.parent;

			ballisticsTransform.SetParent(null, true);

			transform.position = actualTarget;
			transform.rotation = endRot;

			endRot = endRot * (quat)ballisticRot;
		}

		foreach(var m in disableOnBallistics){
			m.enabled = false;
		}

		var ballisticsInfo = MathHelper.CalculateBallisticInfo(
			starting, target, 
			targetTransform.rotation, endRot, 
			randomAxis);	
		//reset the ending position to the rotation along the rotation speed axis based on usingT time.
		//this then allows us to reuse the same curve as if we had been precisely heading toward our target.
		if(!useCurrentRotation){
			var endSpinAngle = ballisticsInfo.rotationSpeed * ballisticsInfo.usingT;
			targetTransform.rotation = ((Quaternion)endRot * Quaternion.AngleAxis(endSpinAngle, ballisticsInfo.rotationAxis));
		}

		// Recomputed from the adjusted starting rotation, which the trajectory below uses.
		ballisticsInfo = MathHelper.CalculateBallisticInfo(
			starting, target, 
			targetTransform.rotation, endRot, 
			randomAxis);

		float startingTime = Time.time;

		Quaternion startingRot = targetTransform.rotation;
		targetTransform.position = starting;

        // Positions are sampled once per frame, so the last sample falls short of usingT. After
        // the loop the follower or the snap below takes over.
        while(Time.time - startingTime < ballisticsInfo.usingT){
            v3 pos;
            quat rot;
            float timeElapsed = Time.time - startingTime;

            MathHelper.BallisticTrajectory(ballisticsInfo, timeElapsed, out pos, out rot);

            targetTransform.position = pos;
            targetTransform.rotation = rot;

            yield return new WaitForEndOfFrame();
        }

		currentlyLaunching = false;
		if(follower != null){
			follower.enabled = true;
			follower.targetPos = subscription.pos;
			follower.targetRot = subscription.rot;
		}else{
			// With neither a follower nor follower settings, the object is snapped to the exact
			// target and end rotation.
			if(positionFollowerSettings == null){
				targetTransform.position = target;
				targetTransform.rotation = endRot;
			}
		}

		if(ballisticsTransform != null){
			// worldPositionStays keeps the child's landed pose while it is reattached.
			ballisticsTransform.SetParent(oldBallisticsParent, true);
			ballisticsTransform.rotation = endRot;
		}

		foreach(var m in disableOnBallistics){
			m.enabled = true;
		}

		DoPoof();
	}

	/// <summary>
	/// The puff is sized by the item's world radius, or 0.1 when that is not positive. Its forward
	/// axis is turned to the object's up.
	/// </summary>
	void DoPoof(){
		//instantiate poof and destroy self in a few seconds.
		var poofObj = GameObject.Instantiate(ItemDatabase.singleton.poofObject);
		poofObj.transform.position = transform.position;
		poofObj.transform.rotation = Quaternion.FromToRotation(Vector3.forward, transform.rotation * Vector3.up);
		if(item.worldRadius > 0f){
			poofObj.transform.localScale = item.worldRadius * Vector3.one;
		}else{
			poofObj.transform.localScale = 0.1f * Vector3.one;
		}
		poofObj.GetComponent<ParticleSystem>().Play();
		poofObj.AddComponent<DestroyOnParticleSystemDeath>();
	}

	bool everythingHidden;
	/// <summary>
	/// Toggles every renderer, including those on inactive children. On becoming visible again it
	/// also plays the puff, a placement animation and the placement sound.
	/// </summary>
	public void ManualToggleVisible(){
		everythingHidden = !everythingHidden;
		var rends = transform.GetComponentsInChildren<Renderer>(true);
		foreach(var r in rends){
			r.enabled = !everythingHidden;
		}
		if(!everythingHidden){
			DoPoof();
			var sm = transform.gameObject.AddComponent<PlacementAnimation>();
			sm.normal = Vector3.up;
			sm.smackCurve = placementSettings.smackCurve;
			AudioGroupSystem.fxSystem.PlayFXGroup(placementSettings.placementSound, transform.position, 0.084f + 0.04f, 1f);
		}
	}

	public virtual void ResetView(){
		if(ballisticsTransform != null){
			GameObject.Destroy(ballisticsTransform.gameObject);
		}
	}

	/// <summary>
	/// Unity's Destroy is deferred to the end of the frame, so the rest of this method still runs
	/// after the destruction branch.
	/// </summary>
	public virtual void UpdateView(){
		bool shouldKill;
		if(subscription.TryGetStructKey(WorldObject.SKEY_ViewerDestructionHandled, out shouldKill) && shouldKill){
			//look for any robots to go
			bool destroyThis = false;
			ulong robotGuardianID;
			// When an unbuilder robot subscription is named and its view object exists, the game
			// object is handed to that robot and only this component is removed. Otherwise the
			// whole view object is destroyed.
			if(subscription.TryGetStructKey("URSP", out robotGuardianID)){
				var getRobot = controller.GetClientSubscription(robotGuardianID);
				if(getRobot != null && getRobot.representing != null){
					var robotViewer = getRobot.representing.GetComponent<UnbuilderRobotViewer>();
					robotViewer.AddToManaged(gameObject);
					destroyThis = true;
				}
			}

			if(!destroyThis){
				Destroy(gameObject);		//this item does not use the standard destruction whatsoever. Get rid of this view object.
			}else{
				Destroy(this);
			}
		}

		//follower override
		if(follower != null){
			int overrideItem;
			// audioFollowerGroupOverride starts at -1, so the first positive value is applied.
			// Later values apply only when they are positive and differ from the last one. An
			// unknown group falls back to the follower's normal movement sound.
			if(subscription.TryGetStructKey("FollowerSoundOverride", out overrideItem) && (overrideItem > 0) && overrideItem != audioFollowerGroupOverride){
				audioFollowerGroupOverride = overrideItem;
				var overrideGroup = ItemDatabase.singleton.AudioGroupSearch(overrideItem);
				if(overrideGroup != null){
					follower.SetAudioGroup(overrideGroup);
				}else{
					follower.SetAudioGroup(follower.followerSettings.movementSFX);
				}
			}
		}

		v3 updatedStartPos;
		// A changed start point starts a new flight from the current position, keeping the current
		// rotation.
		if(subscription.TryGetStructKey("FsP", out updatedStartPos) && updatedStartPos != startPos){
			//new startPos! 
			startPos = updatedStartPos;
			v3 listenPos = subscription.pos;
			quat listenRot = subscription.rot;

			StartCoroutine(StartingMovement((v3)transform.position, listenPos, listenRot, true));
		}else{
			// Pose updates are skipped during a flight; the follower is given the latest pose when
			// the flight ends.
			if(!currentlyLaunching){
				//update position
				if(follower != null){
					follower.targetPos = subscription.pos;
					follower.targetRot = subscription.rot;
				}else{
					// Local values, so a parented object stays placed relative to its parent.
					transform.localPosition = subscription.pos;
					transform.localRotation = subscription.rot;
				}
			}
		}

		//other attached stuff
		ulong newParent;
		// A changed parent goes through SetParent as a later change, so kill-on-parent-change
		// components are removed.
		if(subscription.TryGetStructKey("freeParent", out newParent) && newParent != parent){
			SetParent(newParent);
		}
	}

	/// <summary>
	/// Restarting stops the running jitter. The new run takes the current, possibly displaced
	/// position as its rest point.
	/// </summary>
	public virtual void InteractPrediction(ViewSubscription other){
		if(pokeRoutine != null){
			StopCoroutine(pokeRoutine);
		}
		pokeRoutine = StartCoroutine(PokeRoutine());
	}

	IEnumerator PokeRoutine(){
		float endTime = Time.time + pokeTime;
		Vector3 startPos = transform.position;

		WaitForEndOfFrame frame = new WaitForEndOfFrame();

		while(Time.time < endTime){
			transform.position = startPos + (Random.onUnitSphere * 
				Mathf.Sin(Time.time * pokeFrequency) * 
				pokeMagnitude);
			yield return frame;
		}

		// Puts the object back exactly where this run's jitter started.
		transform.position = startPos;

		yield return null;
	}
}
