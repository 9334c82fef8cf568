/*
 * Simulates a wandering pet. Each Update ages its hunger and comfort, picks a behaviour by
 * priority, and steps that behaviour once. It then applies the movement and checks for beams and
 * scary objects. Behaviours are coroutines on actionStack. A yielded IEnumerator is pushed and run
 * as a nested step, and AddAndClearStack replaces the whole stack and resets the flags that
 * describe it. Coroutines only move movingTarget, and Update turns that into the real position
 * through the movement utility. All behaviours read one shared sensed buffer, which is refreshed
 * about twice a second, and view state is replayed when a subscription attaches.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DataDefinition(typeof(PetParameters))]
public class BasicPet : FreeObject, IUpdateRequester, IInteractable
{
    /// <summary>
    /// Hunger level, grown by dt each tick, above which the hunger stacks refill. It is loaded from
    /// the hungerStateTransitionTime parameter.
    /// </summary>
    float hungerStateTransitionCutoff;
    /// <summary>
    /// Once hunger passes this level, an idle pet tries food before anything else, even while its
    /// stack count is still zero.
    /// </summary>
    float midHungerCutoff;
    float idleWanderTime;
    float idleWanderNextMoveTime;
    float idleWanderSpeed;
    float pettingComfortMax;
    float petboxComfortThreshold;
    /// <summary>
    /// Extra comfort granted on top of the threshold when comfort crosses it. Comfort decays by dt
    /// when not following, so this acts as a number of seconds (see UpdateComfort).
    /// </summary>
    float happinessCooldownTime;
    float foodComfortMultiplier;
    float runAwayThreshold;
    float runAwayDistance;
    float runAwaySpeed;

    v3 currentDirection;
    v3 currentWanderDirection;

    /// <summary>
    /// Both parts decay in Update and never drop below zero: pettingComfort at 1 per unit of dt,
    /// otherComfort at 0.25.
    /// </summary>
    float pettingComfort, otherComfort;

    bool lickAction;

    GroundBasedMovementUtility movementUtil;

    [Debug]
    float _currentHunger;
    [Debug]
    int _currentHungerStacks;
    int maxHungerStacks;
    float currentHunger
    {
        get
        {
            return _currentHunger;
        }
        set
        {
            _currentHunger = value;
            // Crossing the cutoff refills the stacks to the maximum, and each meal removes one.
            // With a cutoff of 60 and a maximum of 3, hunger of 60.2 gives 3 stacks, so the pet
            // must eat three times before it is no longer hungry.
            if(_currentHunger > hungerStateTransitionCutoff)
            {
                _currentHungerStacks = maxHungerStacks;
            }
            UpdateHungerToggle();
        }
    }
    int currentHungerStacks
    {
        get
        {
            return _currentHungerStacks;
        }
        set
        {
            _currentHungerStacks = value;
            // Clamps the count into 0..maxHungerStacks, so a decrement at zero stays at zero.
            if(_currentHungerStacks < 0)
            {
                _currentHungerStacks = 0;
            }
            if (_currentHungerStacks > maxHungerStacks)
            {
                _currentHungerStacks = maxHungerStacks;
            }
            UpdateHungerToggle();
        }
    }

    private void UpdateHungerToggle()
    {
        if(subscription != null)
        {
            SetToggle(PetViewer.ViewToggles.Hungry, currentHungerStacks > 0);
        }
    }

    [Debug]
    float _currentComfort;
    float currentComfort
    {
        get
        {
            return _currentComfort;
        }
        set
        {
            if(subscription != null)
            {
                // The Happy bit comes from the incoming value, before it is stored, and is held
                // off while the pet is hungry.
                SetToggle(PetViewer.ViewToggles.Happy, value >= petboxComfortThreshold && !hungry);
            }

            _currentComfort = value;
        }
    }

    /// <summary>
    /// Dictionary keys shared by OnSave and OnBuild. A renamed key stops older saves from restoring
    /// that value.
    /// </summary>
    public const string hungerStr = "pet_hunger";
    public const string hungerStackStr = "pet_hunger_stacks";
    public const string comfortStr = "pet_comfort";
    public const string pettingComfortStr = "pet_petting_comfort";
    public const string inBoxStr = "pet_inBox";
    public const string stateStr = "pet_state";
    public const string stateSwitchStr = "pet_state_switch_offset";
    public const string initialVectorStr = "pet_vector";
    public const string approachingTargetStr = "pet_approaching";
    public const string focusTargetStr = "pet_focus";
    /// <summary>
    /// Set when the pet enters a PetBox. While true, Update only shows the sleeping animation, so
    /// needs stop changing.
    /// </summary>
    bool inPetbox;
    float visionDistance;

    public override void SetSubscription(ViewSubscription sub)
    {
        base.SetSubscription(sub);
        // These self-assignments re-run the setters so the Hungry and Happy bits reach the new
        // view. SetToggle ignores changes made while there is no subscription.
        currentComfort = _currentComfort;
        currentHunger = _currentHunger;
        // The animation and speed are kept in boxes even without a subscription, so the last
        // values can be replayed here.
        QueueAnimation((PetViewer.AnimStates)queuedAnimState.value);
        SetClientMoveSpeed(lastMoveSpeed.value);
    }

    /// <summary>
    /// A fixed 50-slot buffer filled by GetNearbyObjects. Most scans below treat the first null
    /// entry as the end of the results.
    /// </summary>
    WorldObject[] sensed = new WorldObject[50];

    public BasicPet(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType)
    {
        actionStack = new Stack<IEnumerator>();
    }

    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        // The cast relies on the item's build parameters being PetParameters, the type named in
        // the class attribute.
        PetParameters parameters = (PetParameters)item.buildParameters;
        hungerStateTransitionCutoff = parameters.hungerStateTransitionTime;
        idleWanderTime = parameters.idleWanderTime;
        idleWanderNextMoveTime = parameters.idleWanderNextMoveTime;
        idleWanderSpeed = parameters.idleWanderSpeed;
        happinessCooldownTime = parameters.comfortCooldown;
        foodComfortMultiplier = parameters.foodComfortMultiplier;
        pettingComfortMax = parameters.pettingComfortMax;
        petboxComfortThreshold = parameters.petboxComfortThreshold;
        midHungerCutoff = parameters.midhungerTransition;
        runAwaySpeed = parameters.runAwaySpeed;
        runAwayDistance = parameters.runAwayDistance;
        runAwayThreshold = parameters.runAwayThreshold;

        maxHungerStacks = parameters.maxHungerStacks;

        visionDistance = parameters.visionDistance;
        lickAction = parameters.lickAction;

        // Hunger is restored before stacks because the hunger setter may overwrite the stacks.
        // Setting stacks afterwards means the saved count wins.
        currentHunger = GetDataOrDefault<float>(data, hungerStr, 0f);
        currentHungerStacks = GetDataOrDefault<int>(data, hungerStackStr, 0);
        otherComfort = GetDataOrDefault<float>(data, comfortStr, 0f);
        pettingComfort = GetDataOrDefault<float>(data, pettingComfortStr, 0f);
        // Comfort is not saved. It is rebuilt as the plain sum, without the threshold boost that
        // UpdateComfort applies.
        currentComfort = otherComfort + pettingComfort;

        // A random direction in the positive x/z quadrant, used only when the save holds no wander
        // vector.
        v3 impulse = new v3((float)manager.random.NextDouble(), 0f, (float)manager.random.NextDouble());

        currentWanderDirection = currentWanderDirection.normalized;
        currentWanderDirection = GetDataOrDefault<v3>(data, initialVectorStr, impulse);
        // The wander vector is normalised and then scaled to idleWanderSpeed.
        currentWanderDirection = currentWanderDirection.normalized * idleWanderSpeed;

        // Starting the target at the current position leaves CollisionMove nothing to travel on
        // the first tick. A NaN position is replaced by v3.up.
        movingTarget = GetPos();
        if(float.IsNaN(movingTarget.x) || float.IsNaN(movingTarget.y) || float.IsNaN(movingTarget.z))
        {
            movingTarget = v3.up;
            SetPos(movingTarget);
        }

        inPetbox = GetDataOrDefault(data, inBoxStr, false);
        senseFunc = ValidSense;
        // movementUtil exists only from here on, and the floating setter dereferences it, so
        // floating must not be set before OnBuild.
        movementUtil = new GroundBasedMovementUtility(manager, this);
    }

    public override void OnSave(Dictionary<string, object> data)
    {
        base.OnSave(data);
        data[hungerStr] = currentHunger;
        data[hungerStackStr] = currentHungerStacks;
        // The comfort parts are saved separately, and OnBuild sums them again.
        data[comfortStr] = otherComfort;
        data[initialVectorStr] = currentWanderDirection;
        data[inBoxStr] = inPetbox;
        data[pettingComfortStr] = pettingComfort;
    }

    private float lastSenseCheck = 0f;
    private v3 forward, sensePos;
    private System.Func<WorldObject, bool> senseFunc;

    float lastRunawayCheck = 0f;

    private void UpdateSenses()
    {
        // sensePos and forward are held in fields so that ValidSense can read them while
        // GetNearbyObjects runs.
        sensePos = GetPos();
        forward = GetRotation() * v3.forward;
        manager.GetNearbyObjects(sensePos, visionDistance, senseFunc, sensed);
    }

    private bool ValidSense(WorldObject w)
    {
        // Accepts only other objects in the half-space in front of the pet (a positive dot product
        // with its facing).
        return w != this && v3.dot(w.GetPos() - sensePos, forward) > 0;
    }

    /// <summary>
    /// Lets Update replace a running Idle with a better choice on any tick.
    /// </summary>
    private bool currentStackIsIdle = false;
    float lastRunaway = 0f;
    /// <summary>
    /// True for 15 seconds after a RunAway starts. It blocks the hunger search and petting.
    /// </summary>
    private bool surprised => manager.time - lastRunaway < 15f;

    /// <summary>
    /// Where the pet wants to be. MoveForward and BeamMeUp shift it, and Update moves the pet
    /// toward it.
    /// </summary>
    private v3 movingTarget;

    public void Update(float dt)
    {
        // While in the box, nothing else runs, including hunger, comfort decay and senses.
        if (inPetbox)
        {
            QueueAnimation(PetViewer.AnimStates.Sleeping);
            return;
        }
        // A stunned pet skips everything, so its needs are frozen too.
        if (stunEndTime > manager.time)
        {
            return;
        }
        // Coroutines have no dt parameter and read this field for their step size.
        this.dt = dt;
        // A new behaviour is chosen only when the stack has emptied or holds just Idle. The checks
        // run in priority order.
        if(!ProcessCurrent() || currentStackIsIdle)
        {
            // Each cooldown field is set to time plus a random offset. For food that is up to 1,
            // so retries come 3 to 4 seconds apart.
            if(currentHunger > midHungerCutoff && manager.time - lastFoodCheck > 3.0f)
            {
                AddAndClearStack(GetFood());
            }
            else if(currentComfort > petboxComfortThreshold && manager.time - lastPetboxCheck > 2.0f)
            {
                AddAndClearStack(GetPetbox());
            }
            else if(pettingComfort < pettingComfortMax * 0.2f && manager.time - lastPetterCheck > 4f)
            {
                AddAndClearStack(GetPetted());
            }
            else if(lickAction && manager.time - lastLicking > 4f)
            {
                AddAndClearStack(GoLickSomeone());
            }
            else if(currentComfort > petboxComfortThreshold && manager.time - lastPlayerFollowCheck > 1f)
            {
                AddAndClearStack(FollowPlayer());
            }
            // No behaviour was chosen, so fall back to wandering.
            if (actionStack.Count == 0)
            {
                currentStackIsIdle = true;
                actionStack.Push(Idle());
            }
        }

        // Hunger interrupts any running behaviour unless FindFood is already in charge or the pet
        // was scared within 15 seconds.
        if(!currentStackIsHungry && hungry && !surprised)
        {
            AddAndClearStack(FindFood());
        }
        // Needs change per unit of dt: hunger +1, otherComfort -0.25, pettingComfort -1, and
        // currentComfort -1 unless the pet is following.
        currentHunger = currentHunger + dt;
        otherComfort = otherComfort - dt * 0.25f;
        if (otherComfort < 0.0f)
            otherComfort = 0.0f;

        pettingComfort = pettingComfort - dt;
        if (pettingComfort < 0.0f)
            pettingComfort = 0.0f;

        if (followingPlayer)
        {
            // While following, comfort cannot drop below the threshold, so the pet stays happy and
            // can keep following.
            currentComfort = Mathf.Max(petboxComfortThreshold, currentComfort);
        }
        else
        {
            currentComfort = currentComfort - dt;
            if (currentComfort < 0.0f)
                currentComfort = 0.0f;
        }

        if(manager.time - lastSenseCheck > 0.5f)
        {
            // The random offset staggers scans to every 0.5 to 0.6 seconds.
            lastSenseCheck = manager.time + manager.NextFloat() * 0.1f;
            UpdateSenses();
        }
        v3 oPos = GetPos();
        // This is the only place the walk moves the pet. The collision result becomes both the
        // position and the next target.
        v3 newTarget = movementUtil.CollisionMove(oPos, movingTarget, dt);
        movingTarget = newTarget;

        SetPos(newTarget);

        // Looks for a HypnosisBeam when comfortable and not already heading to one, roughly every
        // 0.9 to 1.9 seconds.
        if(!headingIntoElevator && currentComfort >= petboxComfortThreshold && manager.time - lastElevatorCheck > 0.9f)
        {
            lastElevatorCheck = manager.time + manager.NextFloat();

            WorldObject closest = null;
            float minDist = float.PositiveInfinity;
            v3 pos = GetPos();
            // Both branches break, so the scan stops at the first beam in array order. Because
            // minDist starts at infinity, that beam is the one chosen.
            for(int i = 0; i < sensed.Length; i++)
            {
                if(sensed[i] != null && !sensed[i].deleteFlag)
                {
                    HypnosisBeam beam = sensed[i].GetProperty<HypnosisBeam>();
                    if(beam != null)
                    {
                        float dist = (sensed[i].GetPos() - pos).sqrMagnitude;
                        if(dist < minDist)
                        {
                            minDist = dist;
                            closest = sensed[i];
                        }
                        else
                        {
                            break;
                        }
                        break;
                    }
                }
            }
            if(closest != null)
            {
                // Replacing the stack drops whatever the pet was doing.
                AddAndClearStack(IntoElevator(closest.GetID()));
            }
        }

        if(manager.time - lastRunawayCheck > 0.8f)
        {
            // With comfort 5 and a threshold of 3, any Scary whose scariness is above 2 triggers
            // flight. Higher comfort makes the pet braver.
            float dangerComfort = currentComfort - runAwayThreshold;
            lastRunawayCheck = manager.time + manager.NextFloat() * 0.3f;

            for(int i = 0; i < sensed.Length; i++)
            {
                if(sensed[i] == null)
                {
                    break;
                }

                Scary scary = sensed[i].GetProperty<Scary>();
                if(scary != null && scary.scariness > dangerComfort)
                {
                    // Flees to 1.5 times runAwayDistance from the first scary object in array
                    // order.
                    AddAndClearStack(RunAway(sensed[i].GetID(), runAwayDistance * 1.5f));
                    break;
                }
            }


        }
        if (subscription != null)
        {
            // The Petted bit clears one second after the last petting.
            if (manager.time - lastPet > 1f)
            {
                SetToggle(PetViewer.ViewToggles.Petted, false);
            }
            SetToggle(PetViewer.ViewToggles.CanPet, CanPet());
        }
    }

    private void MoveForward(v3 direction, float speed, float dt)
    {
        // Moves only the target. The height is snapped to the terrain so the pet follows the
        // ground.
        v3 newTarget = movingTarget + direction * speed * dt;
        newTarget.y = TetraConstruct.HeightFuncSafe(newTarget);
        movingTarget = newTarget;
        // A zero direction would give no heading, so the pet faces world forward instead.
        if(direction.sqrMagnitude > 0f)
        {
            SetRotFacing(direction);
        }
        else
        {
            SetRotFacing(v3.forward);
        }
    }

    float stunEndTime = 0f;

    public void SetStunned(float time)
    {
        // Measured against manager.time, so a later call overwrites an earlier stun rather than
        // adding to it.
        stunEndTime = manager.time + time;
    }

    const float pettingInterval = 1.0f;
    float lastPet = 0;

    public void Interact(ulong interactor, PettingReader request)
    {
        // The guard includes the one-second pettingInterval, so repeated interactions within a
        // second are ignored.
        if (!CanPet())
        {
            return;
        }
        bool hasUpgrade = false;
        WorldObject interactorObj = manager.GetWorldObject(interactor);
        if(interactorObj is Player)
        {
            // The save key is written for any Player interaction that passes CanPet, even one
            // without the upgrade.
            manager.GetSave().SetKey("PetPetted", "1");
            hasUpgrade = (interactorObj as Player).HasUpgrade(ItemDatabase.singleton.pettingUpgrade1);
        }

        // Non-player interactors, and players lacking pettingUpgrade1, stop here without petting.
        if (!hasUpgrade)
        {
            return;
        }
        lastPet = manager.time;
        Petted();

        QueueAnimation(PetViewer.AnimStates.Petted);
        SetToggle(PetViewer.ViewToggles.Petted, true);
        // A comfortable pet starts following whoever petted it.
        if(currentComfort >= petboxComfortThreshold)
        {
            AddAndClearStack(Follow(interactor));
            // Set after AddAndClearStack, because that call resets followingPlayer.
            followingPlayer = true;
        }
    }

    bool CanPet()
    {
        // Petting needs the pet to be not hungry, not boxed, not surprised, not floating, and more
        // than a second past the last petting.
        return !hungry && !inPetbox && !surprised && !floating && manager.time - lastPet > pettingInterval;
    }

    /// <summary>
    /// The top entry is the active coroutine, and entries below it are the callers waiting for it
    /// to finish.
    /// </summary>
    Stack<IEnumerator> actionStack;

    /// <summary>
    /// Boxed values handed to subscription.SetKey after each change.
    /// </summary>
    MBox<byte> queuedAnimState = new MBox<byte>(0);

    MBox<int> currentToggle = new MBox<int>(0);

    private void QueueAnimation(PetViewer.AnimStates state)
    {
        // Stored even with no subscription, so SetSubscription can replay it.
        queuedAnimState.value = (byte)state;
        if(subscription != null)
        {
            subscription.SetKey("PetViewerAnim", queuedAnimState);
        }
    }

    private void SetToggle(PetViewer.ViewToggles toggle, bool onOff)
    {
        // Toggles are bit flags combined in one int: on sets the bit and off clears it.
        if(subscription != null)
        {
            if(onOff)
            {
                currentToggle.value |= (int)toggle;
            }
            else
            {
                currentToggle.value &= ~(int)toggle;
            }
            subscription.SetKey("PetViewerToggles", currentToggle);
        }
    }

    MBox<float> lastMoveSpeed = new MBox<float>(1f);
    private float dt;
    private float lastLicking = 0f;
    private float lastPetterCheck = 0f;
    private float lastPetboxCheck = 0f;

    /// <summary>
    /// Lets Update avoid restarting FindFood every tick while it runs.
    /// </summary>
    bool currentStackIsHungry = false;

    private v3 lastFindPos;
    float lastFoodCheck = 0f;
    float lastPlayerFollowCheck = 0f;
    bool followingPlayer = false;

    float lastElevatorCheck = 0f;

    //pet will give up trying to reach user after x ticks without moving
    const int followIdleTimeout = 1000;
    /// <summary>
    /// Counts loop passes in Follow in which the target's position was unchanged. Each pass waits
    /// at least one second.
    /// </summary>
    int followIdleTicks = 0;
    v3 lastOtherPos;

    /// <summary>
    /// Blocks the beam check while IntoElevator runs. AddAndClearStack clears it.
    /// </summary>
    bool headingIntoElevator = false;

    /// <summary>
    /// Advances the top coroutine one step and returns whether any work remains.
    /// </summary>
    private bool ProcessCurrent()
    {
        if (actionStack.Count == 0)
        {
            return false;
        }
        IEnumerator current = actionStack.Peek();
        bool next = current.MoveNext();
        if (next)
        {
            object result = current.Current;
            if (result != null)
            {
                // A yielded IEnumerator is a nested call. It is pushed and first runs on the next
                // call, so the parent is paused until the child finishes.
                actionStack.Push(result as IEnumerator);
            }
        }
        else
        {
            // A finished coroutine is popped, and its caller resumes on the next tick.
            actionStack.Pop();
        }
        return actionStack.Count > 0;
    }

    private void AddAndClearStack(IEnumerator action)
    {
        // Callers that need a flag set must set it after this call, or from inside the new
        // coroutine as FindFood does.
        actionStack.Clear();
        actionStack.Push(action);
        currentStackIsIdle = false;
        followingPlayer = false;
        currentStackIsHungry = false;
        headingIntoElevator = false;
    }

    private IEnumerator Idle()
    {
        QueueAnimation(PetViewer.AnimStates.Idle);
        while (true)
        {
            // Turns by 0 to 0.4π radians (up to 72°), always the same way. The rotation keeps the
            // vector's length.
            float variance = manager.NextFloat() * Mathf.PI * 0.4f;
            currentWanderDirection = new v3
            {
                x = currentWanderDirection.x * Mathf.Cos(variance) + currentWanderDirection.z * Mathf.Sin(variance),
                y = 0.0f,
                z = currentWanderDirection.z * Mathf.Cos(variance) - currentWanderDirection.x * Mathf.Sin(variance)
            };
            // With idleWanderTime 2, the pet moves for 2 to 3 seconds, then pauses for 1 to 1.5
            // times idleWanderNextMoveTime.
            yield return MoveForTime(currentWanderDirection, idleWanderTime + idleWanderTime * manager.NextFloat() * 0.5f);
            QueueAnimation(PetViewer.AnimStates.Idle);
            yield return WaitTime(idleWanderNextMoveTime + manager.NextFloat() * idleWanderNextMoveTime * 0.5f);
        }

    }

    private IEnumerator GoLickSomeone()
    {
        // The first step just yields, so the scan runs on the next tick.
        yield return null;
        WorldObject closestObj = null;
        IInteractable closest = null;
        // Picks the first interactable in array order, not the nearest.
        for(int i = 0; i < sensed.Length; i++)
        {
            if(sensed[i] == null)
            {
                break;
            }
            closest = sensed[i] as IInteractable;

            if(closest != null)
            {
                closestObj = sensed[i];
                break;
            }
        }

        if(closest != null)
        {
            yield return GotoObject(closestObj.GetID(), 10f, 1.4f, 0.3f);
            if(ReachedDestination(closestObj.GetID(), 0.3f, true))
            {
                QueueAnimation(PetViewer.AnimStates.Licking);
                // The request is passed as null.
                closest.Interact(id, null);

                yield return WaitTime(4.6f);
            }
        }
        // Runs only if this coroutine reaches its end. Together with Update's 4-second check, that
        // gives 4 to 7 seconds between attempts.
        lastLicking = manager.time + manager.NextFloat() * 3f;
    }

    IEnumerator GetPetted()
    {
        yield return null;
        Player closest = null;
        for(int i = 0; i < sensed.Length; i++)
        {
            if (sensed[i] == null)
            {
                break;
            }

            closest = sensed[i] as Player;
            if (closest != null)
            {
                break;
            }
        }
        // The cooldown is set before walking, so an interrupted walk still counts as an attempt.
        lastPetterCheck = manager.time + manager.NextFloat() * 3f;

        if (closest != null)
        {
            // Stops 3 units beyond the two radii, then plays the petted animation for 7 seconds.
            yield return GotoObject(closest.GetID(), 10f, 1.4f, 3f);
            QueueAnimation(PetViewer.AnimStates.Petted);
            yield return WaitTime(7.0f);
        }
    }

    private IEnumerator GetPetbox()
    {
        PetBox closest = null;
        for (int i = 0; i < sensed.Length; i++)
        {
            if (sensed[i] == null)
            {
                break;
            }

            closest = sensed[i] as PetBox;
            if (closest != null)
            {
                break;
            }
        }
        lastPetboxCheck = manager.time + manager.NextFloat();

        if (closest != null)
        {
            // With useStopDistance false and no extra distance, the walk ends at zero horizontal
            // distance, after 10 seconds, when the box is gone, or once it holds a pet.
            yield return GotoObject(closest.GetID(), 10f, 1f, useStopDistance: false, keepMoving: ()=> { return !closest.HasPet(); });

            // The pet is added if the box is still present and empty.
            if (!closest.deleteFlag && !closest.HasPet())
            {
                closest.AddPet(this);
                inPetbox = true;
                QueueAnimation(PetViewer.AnimStates.Sleeping);
            }
        }
    }

    bool hungry => currentHungerStacks > 0;
    public void SetHungry()
    {
        // This equals the cutoff, and the setter needs strictly more. The stacks therefore fill on
        // the next Update, once dt is added.
        currentHunger = hungerStateTransitionCutoff;
    }

    IEnumerator FindFood()
    {
        // Set here, inside the coroutine, because AddAndClearStack cleared it just before.
        currentStackIsHungry = true;
        while (hungry)
        {
            // lastFoodCheck includes a random offset, so food scans happen every 0.7 to 1.7
            // seconds.
            if (manager.time - lastFoodCheck > 0.7f)
            {
                yield return GetFood();
            }
            lastFindPos = GetPos();
            // The heading varies by ±0.15π radians (±27°) per leg.
            float variance = Mathf.PI * 0.3f * manager.NextFloat() - Mathf.PI * 0.3f * 0.5f;
            currentWanderDirection = new v3
            {
                x = currentWanderDirection.x * Mathf.Cos(variance) + currentWanderDirection.z * Mathf.Sin(variance),
                y = 0.0f,
                z = currentWanderDirection.z * Mathf.Cos(variance) - currentWanderDirection.x * Mathf.Sin(variance)
            };
            yield return MoveForTime(currentWanderDirection, 3.0f + 1.0f * (float)manager.random.NextDouble());
            // Moving less than 2 units (squared 4) counts as being blocked, so the heading is
            // reversed.
            if ((lastFindPos - GetPos()).sqrMagnitude < 4f)
                currentWanderDirection = -currentWanderDirection;
        }
    }

    IEnumerator GetFood()
    {
        WorldObject tastiestFood = null;
        lastFoodCheck = manager.time + manager.NextFloat();
        // Food with tastiness of 0 or less is never chosen.
        float maxTasty = 0.0f;
        for (int i = 0; i < sensed.Length; i++)
        {
            if (sensed[i] == null)
                break;

            Edible edible = sensed[i].GetProperty<Edible>();
            if (edible != null && edible.tastiness > maxTasty)
            {
                maxTasty = edible.tastiness;
                tastiestFood = sensed[i];
            }
        }

        if (tastiestFood != null)
        {
            yield return GotoObject(tastiestFood.GetID(), 10f, 2f);
            if (tastiestFood.deleteFlag)
            {
                yield break;
            }
            // Arrival uses both objects' radii with no extra distance.
            if(!ReachedDestination(tastiestFood.GetID(), 0f, true))
            {
                yield break;
            }

            FreeObject foodObj = tastiestFood as FreeObject;

            // Detached food is relaunched at ground height below its current position.
            if (foodObj.hasParent)
            {
                foodObj.Deparent();
                v3 foodPos = foodObj.GetPos();
                foodObj.SetNewLaunch(new v3(foodPos.x, TetraConstruct.HeightFuncSafe(foodPos), foodPos.z));
            }
            QueueAnimation(PetViewer.AnimStates.Eating);
            yield return WaitTime(3.0f);
            if (tastiestFood.deleteFlag)
            {
                yield break;
            }
            
            Edible food = tastiestFood.GetProperty<Edible>();
            // Hunger is zeroed first, which leaves the stacks alone, and then one stack is
            // removed.
            currentHunger = 0f;
            currentHungerStacks -= 1;
            AddOtherHappiness(food.tastiness * foodComfortMultiplier);
            manager.DestroyObject(tastiestFood.GetID(), 0);
        }
    }

    IEnumerator FollowPlayer()
    {
        WorldObject closest = null;
        lastPlayerFollowCheck = manager.time + manager.NextFloat();
        v3 pos = GetPos();
        float closestDist = float.PositiveInfinity;
        // Picks the nearest sensed object of any type by squared distance.
        for(int i = 0; i < sensed.Length; i++)
        {
            if(sensed[i] == null)
            {
                break;
            }
            float dist = (sensed[i].GetPos() - pos).sqrMagnitude;
            if(dist < closestDist)
            {
                closestDist = dist;
                closest = sensed[i];
            }
        }
        if(closest != null)
        {
            followingPlayer = true;
            yield return Follow(closest.GetID());
        }
    }

    IEnumerator Follow(ulong id)
    {
        // Following keeps the pet within 2 to 8 units.
        float min = 2f;
        float max = 8f;
        WorldObject target = manager.GetWorldObject(id);
        if(target == null)
        {
            yield break;
        }

        lastOtherPos = target.GetPos();
        followIdleTicks = 0;

        float followMinSqr = min * min;
        float followMaxSqr = max * max;
        float lastRun = manager.time;
        while(!target.destroyedOrDisconnected)
        {
            v3 myPos = GetPos();
            v3 diff = target.GetPos() - myPos;

            // Exact equality means the target stood still since the last pass.
            if(lastOtherPos == target.GetPos())
            {
                followIdleTicks++;
            }
            lastOtherPos = target.GetPos();
            if(followIdleTicks >= followIdleTimeout)
            {
                yield break;
            }

            // The speed multiplier of 7/idleWanderSpeed makes the MoveForward speed exactly 7
            // units per second, whatever idleWanderSpeed is.
            if(diff.sqrMagnitude > followMaxSqr || (manager.time - lastRun > 8.0f && diff.magnitude > followMinSqr))
            {
                yield return GotoObject(id, 20f, 7/idleWanderSpeed, followMinSqr);
                QueueAnimation(PetViewer.AnimStates.Idle);
                yield return WaitTime(2f);
            }
            else
            {
                // Close enough, so the pet only turns toward the target and waits a second.
                SetRotFacing(diff);
                QueueAnimation(PetViewer.AnimStates.Idle);
                yield return WaitTime(1f);
            }

            yield return null;
        }
    }

    IEnumerator IntoElevator(ulong elevator)
    {
        // Stops Update from picking another beam while this one is being approached.
        headingIntoElevator = true;
        // Uses a plain 1-unit stop distance with no radii. ReachedDestination then checks with the
        // same rule.
        yield return GotoObject(elevator, 10f, 1.5f, 1f, false);

        if(!ReachedDestination(elevator, 1f, false))
        {
            yield break;
        }

        WorldObject other = manager.GetWorldObject(elevator);
        if(other != null && !other.destroyedOrDisconnected)
        {
            HypnosisBeam beam = other.GetProperty<HypnosisBeam>();
            
            if(beam != null)
            {
                yield return BeamMeUp(elevator, beam.offset, 2f, 2.5f);
                // After rising into the beam, the pet is destroyed with the elevator's id passed
                // along.
                manager.DestroyFreeObject(this, elevator, false);
            }
        }
    }

    IEnumerator RunAway(ulong id, float toDistance)
    {
        // Starts the 15-second surprised window.
        lastRunaway = manager.time;
        float lastDistance = 0f;
        float dSqr = toDistance * toDistance;
        QueueAnimation(PetViewer.AnimStates.Surprised);
        // lastDistance starts at 0, so at least one step is taken.
        while(lastDistance < dSqr)
        {
            WorldObject other = manager.GetWorldObject(id);
            if(other == null)
            {
                break;
            }
            v3 diff = GetPos() - other.GetPos();
            MoveForward(diff.normalized, runAwaySpeed, dt);
            lastDistance = (other.GetPos() - GetPos()).sqrMagnitude;

            // The wander vector is left at unit length, pointing away from the threat.
            currentWanderDirection = GetPos() - other.GetPos();
            currentWanderDirection.y = 0;
            currentWanderDirection = currentWanderDirection.normalized;
            yield return null;
        }
    }

    void Petted()
    {
        // Petting fills pettingComfort to its maximum, and comfort is recomputed.
        pettingComfort = pettingComfortMax;
        UpdateComfort();
    }

    void AddOtherHappiness(float otherAmount)
    {
        otherComfort += otherAmount;
        UpdateComfort();
    }

    void UpdateComfort()
    {
        float sum = otherComfort + pettingComfort;
        // With a threshold of 10 and a cooldown of 30, a sum of 12 sets comfort to 40. It decays
        // back to the threshold after about 30 seconds when the pet is not following.
        if(sum > petboxComfortThreshold)
        {
            currentComfort = petboxComfortThreshold + happinessCooldownTime;
        }
        else
        {
            currentComfort = sum;
        }
    }

    IEnumerator WaitTime(float time)
    {
        // Measured in manager.time rather than by counting ticks.
        float startTime = manager.time;

        while (manager.time - startTime < time)
        {
            yield return null;
        }
    }

    IEnumerator MoveForTime(v3 direction, float moveTime)
    {
        float startTime = manager.time;
        while (manager.time - startTime < moveTime)
        {
            QueueAnimation(PetViewer.AnimStates.Moving);
            SetClientMoveSpeed(1.0f);
            // The step is direction × idleWanderSpeed × dt, so a wander vector already scaled to
            // idleWanderSpeed moves at idleWanderSpeed squared.
            MoveForward(direction, idleWanderSpeed, dt);
            yield return null;
        }
    }

    bool _floating;
    bool floating
    {
        get
        {
            return _floating;
        }
        set
        {
            _floating = value;
            // Kept in step with the movement utility. CanPet also refuses a floating pet.
            movementUtil.floating = value;
        }
    }

    v3 spinDir;

    IEnumerator BeamMeUp(ulong id, v3 offset, float speed, float rotation)
    {
        WorldObject other = manager.GetWorldObject(id);
        floating = true;
        QueueAnimation(PetViewer.AnimStates.Moving);
        SetClientMoveSpeed(1.0f);


        HypnosisBeam beam = other.GetProperty<HypnosisBeam>();
        if(beam != null && beam.parameters != null && beam.parameters.beamUpSound != null)
        {
            SetSoundOverride(beam.parameters.beamUpSound.id);
        }

        // A random spin axis for the tumble while rising.
        spinDir = new v3
        {
            x = manager.NextFloat(),
            y = manager.NextFloat(),
            z = manager.NextFloat()
        };
        while (true)
        {
            v3 pos = GetPos();
            if (other == null || other.destroyedOrDisconnected)
            {
                floating = false;
                break;
            }
            v3 worldPos = other.GetPos() + other.GetRotation() * offset;
            // The rise ends once the pet is within 0.1 below the beam point, or anywhere above it.
            if(worldPos.y - pos.y < 0.1f)
            {
                break;  // done
            }

            // Moves the target by speed × dt toward the beam point, and Update applies it.
            movingTarget = v3.MoveTowards(pos, worldPos, dt * speed);

            SetRot(GetRotation() * quat.AngleAxis( dt * rotation, spinDir), false);
            yield return null;
        }
        
        // Clears the beam sound, whichever way the loop ended.
        SetSoundOverride(-1);
        yield return null;
    }

    /// <summary>
    /// Walks horizontally toward an object. It ends on arrival, target loss, timeout or keepMoving
    /// returning false, but does not report which, so callers check with ReachedDestination.
    /// </summary>
    IEnumerator GotoObject(ulong id, float timeout, float speedMultiplier = 1f, float additionalDistance = 0f, bool useStopDistance = true, System.Func<bool> keepMoving = null)
    {
        float startTime = manager.time;
        WorldObject other = manager.GetWorldObject(id);
        while (manager.time - startTime < timeout)
        {
            QueueAnimation(PetViewer.AnimStates.Moving);
            // The client animation speed moves half as much as the real speed: a multiplier of 2
            // gives 1.5.
            SetClientMoveSpeed(1.0f + (speedMultiplier - 1.0f) * 0.5f);
            v3 pos = GetPos();
            if (other == null || other.destroyedOrDisconnected)
            {
                break;
            }
            v3 diff = other.GetPos() - pos;
            // Height is ignored, so distance is measured on the ground plane.
            diff.y = 0f;
            v3 direction = diff;
            diff = diff.normalized;
            MoveForward(diff, idleWanderSpeed * speedMultiplier, dt);

            float checkDist = 0.001f;
            // The stop distance is both radii plus the extra distance, or just the extra distance
            // when useStopDistance is false.
            if (useStopDistance)
                checkDist = item.worldRadius + other.item.worldRadius + additionalDistance;
            else checkDist = additionalDistance;
            checkDist *= checkDist;
            // The distance is the one from before this tick's move, and it is compared squared.
            if (direction.sqrMagnitude <= checkDist)
            {
                yield break;
            }
            if (keepMoving != null && !keepMoving())
            {
                yield break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Uses the same stop rule as GotoObject without moving. It is false when the object is gone.
    /// </summary>
    private bool ReachedDestination(ulong id, float additionalDistance = 0f, bool useStopDistance = true)
    {
        WorldObject other = manager.GetWorldObject(id);
        if (other == null || other.destroyedOrDisconnected)
            return false;
        v3 pos = GetPos();
        v3 diff = other.GetPos() - pos;
        diff.y = 0f;
        v3 direction = diff;
        float checkDist = 0.001f;
        if (useStopDistance)
            checkDist = item.worldRadius + other.item.worldRadius + additionalDistance;
        else checkDist = additionalDistance;
        checkDist *= checkDist;
        return (direction.sqrMagnitude <= checkDist);
    }

    private void SetClientMoveSpeed(float multiplier)
    {
        // Stored even without a subscription, so SetSubscription can replay it.
        lastMoveSpeed.value = multiplier;
        if (subscription != null)
            subscription.SetKey("PetViewerSpeedMul", lastMoveSpeed);
    }

    // dir should be properly normalized, or at least a direction
    private void SetRotFacing(Vector3 dir)
    {
        // The yaw comes from the heading on the ground plane.
        quat yRot = quat.AngleAxis(Mathf.Atan2(dir.x, dir.z), v3.up);

        NoiseSample hNoise = TetraConstruct.HeightFuncSafeFull(GetPos());
        // The surface normal is the cross product of two tangents built from the terrain height
        // derivative.
        v3 surfaceNormal = v3.cross(new v3(1, hNoise.derivative.x, 0), new v3(0, -hNoise.derivative.y, -1));
        Quaternion xzRot = Quaternion.FromToRotation(Vector3.up, surfaceNormal);

        // Yaw is applied first and the terrain tilt after, so the pet leans with the slope.
        SetRot(new quat(xzRot) * yRot, false);
    }
}
