/*
 * Runs a pet's decisions in the simulation. OnBuild sorts the object's properties into update
 * requesters, interactables, senses, the movement component, scored actions and idle actions. Each
 * Update refreshes the shared sensed array every 0.4 time units at most, updates the requesters,
 * and advances the coroutine stack one step. When that stack is empty or idle, it picks a new
 * action by priority or falls back to a random idle action, then moves toward movementTarget.
 * GotoObject, Follow and WaitTime are steps that actions yield. Animation, toggles and speed reach
 * viewers through MBox subscription keys.
 */
using ProtoBuf;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
/* Structure
 * 2 small loaded lists of a few actions, for actions and behaviours
 * need behaviours list to allow simpler sub commands
 * a singular update pushes to both lists
 * 
 * timer based recheck for default actions and behaviours
 * when an action is split, it checks to see if it should continue still
 * 
 * command list
 */ 


public class PetBrainParameters : ScriptableObject
{
}

[DataDefinition(typeof(PetBrainParameters))]
public class PetBrain : FreeObject, IUpdateRequester, IInteractable
{
    /// <summary>
    /// Maps each concrete WorldObjectProperty subclass in the assembly to its type name.
    /// SetupTypeCache must fill it before Update picks an action, because that lookup uses the
    /// indexer.
    /// </summary>
    public static Dictionary<Type, string> typeCache;
    /// <summary>
    /// Reused on each Update to collect the actions tied for the best score.
    /// </summary>
    private List<PetAction> potentialActionList = new List<PetAction>();
    public static void SetupTypeCache()
    {
        typeCache = new Dictionary<Type, string>();
        foreach (
            var type in typeof(PetBrain).Assembly
                .GetTypes()
                .Where(myType => myType.IsSubclassOf(typeof(WorldObjectProperty)) && !myType.IsAbstract)
        )
        {
            typeCache[type] = type.ToString();
        }

    }

    public PetBrain(ulong id, WorldManager manager, int itemType) : base(id, manager, itemType) { actionStack = new Stack<System.Collections.IEnumerator>(); }
    public PetBrain(ulong id, WorldManager manager, List<Type> propertyTypes, List<object> parameters) : base(id, manager, propertyTypes, parameters) { actionStack = new Stack<System.Collections.IEnumerator>(); }

    private List<IUpdateRequester> requesters;
    private List<PetSense> senses;
    private PetMovement movement;
    public float dt;

    private const int perSenseCount = 25; 
    private WorldObject[][] sensed;
    private WorldObject[] sensedFlat;
    private float lastSenseCheck = 0;

    public v3 movementTarget;
    private bool currentActionIsIdle = false;
    public bool currentActionIsInterruptible = true;
    private float currentPriority = 0f;
    private List<PetAction> actions;
    private List<PetIdleAction> idleActions;
    /// <summary>
    /// Parallel to actions: nextActionCheck[i] is the time before which actions[i] is not
    /// re-scored. OnBuild fills both together, so the indices line up.
    /// </summary>
    private List<float> nextActionCheck;
    /// <summary>
    /// Nested coroutine stack. The top is the running step; a coroutine that yields another
    /// IEnumerator pushes it and resumes once that one finishes.
    /// </summary>
    private Stack<System.Collections.IEnumerator> actionStack;
    [Debug] private float lastActionTriggerTime;
    private List<IInteractable> interactees;
    [Debug] private string lastAction = "";
    [Debug] private string lastAction2 = "";
    
    public override void OnBuild(Dictionary<string, object> data)
    {
        base.OnBuild(data);
        actions = new List<PetAction>();
        idleActions = new List<PetIdleAction>();
        requesters = new List<IUpdateRequester>();
        interactees = new List<IInteractable>();
        senses = new List<PetSense>();
        nextActionCheck = new List<float>();

        // A property can pass several checks and land in more than one list; if several are
        // PetMovement, the last one is used.
        for (int i = 0; i < properties.Count; i++)
        {
            if (properties[i] is IUpdateRequester)
                requesters.Add(properties[i] as IUpdateRequester);
            if (properties[i] is IInteractable)
                interactees.Add(properties[i] as IInteractable);
            if (properties[i] is PetSense)
                senses.Add(properties[i] as PetSense);
            if (properties[i] is PetMovement)
                movement = properties[i] as PetMovement;
            if (properties[i] is PetAction)
            {
                actions.Add(properties[i] as PetAction);
                nextActionCheck.Add(0.0f);
            }
            if (properties[i] is PetIdleAction)
                idleActions.Add(properties[i] as PetIdleAction);
        }

        var arraysize = 0;
        // Sized to the sum of every sense's ArraySize; for example, senses of 10 and 15 give a
        // shared array of 25 slots.
        for (int i = 0; i < senses.Count; i++)
        {
            arraysize += senses[i].ArraySize();
        }
        sensedFlat = new WorldObject[arraysize];

        movementTarget = GetPos();
        // A NaN position is replaced with v3.up and written back, so movement starts from a valid
        // point.
        if (float.IsNaN(movementTarget.x) || float.IsNaN(movementTarget.y) || float.IsNaN(movementTarget.z))
        {
            movementTarget = v3.up;
            SetPos(movementTarget, false, false);
        }
    }
    
    [Debug] private MBox<byte> queuedAnimState = new MBox<byte>(0);
    [Debug] private MBox<byte> prevQueued = new MBox<byte>(0);
    [Debug] private MBox<int> currentToggle = new MBox<int>(0);
    
    private MBox<float> lastMoveSpeed = new MBox<float>(1);
    public void Update(float dt)
    {
        this.dt = dt;
        // Between refreshes, GetSensed returns the results of the previous pass.
        if (manager.time - lastSenseCheck > 0.4f)
        {
            lastSenseCheck = manager.time;
            // Clearing first leaves unused slots null when the senses now report fewer objects.
            for (int i = 0; i < sensedFlat.Length; i++)
            {
                sensedFlat[i] = null;
            }
            //fill senses first here
            var start = 0;
            for (var i = 0; i < senses.Count; i++)
            {
                // start carries on from the previous sense, so each sense writes after the ones
                // before it in the shared array.
                start = senses[i].FillIntoArray(sensedFlat, start);
            }
        }

        for (int i = 0; i < requesters.Count; i++)
            requesters[i].Update(dt);

        // A new choice is made when the stack has just run empty or the current action is idle, so
        // a scored action can pre-empt an idle one.
        if (!ProcessCurrent() || currentActionIsIdle)
        {
            // Starting at 1 means only scores of 1 or more compete, and exactly 1 ties with the
            // start. For example, scores 0.5, 3, 3 and 2 leave the two 3s in the list with
            // bestScore 3.
            float bestScore = 1f;
            potentialActionList.Clear();
            for (int i = 0; i < actions.Count; i++)
            {
                // Actions still waiting for their interval are skipped entirely, however high they
                // would score.
                if (nextActionCheck[i] < manager.time)
                {
                    nextActionCheck[i] = manager.time + actions[i].GetCheckInterval();
                    var score = actions[i].GetCurrentPriority();
                    if (score > bestScore)
                    {
                        bestScore = score;
                        potentialActionList.Clear();
                        potentialActionList.Add(actions[i]);
                    }
                    else if(score == bestScore)
                    {
                        potentialActionList.Add(actions[i]);
                    }
                }
            }
            
            //do a list, pick random from list
            if (potentialActionList.Count > 0)
            {
                // Ties are broken with the world manager's random source.
                var pick = potentialActionList[manager.NextInt(potentialActionList.Count)];
                AddAndClearStack(pick.GetAction(), false, pick.IsInterruptible(), bestScore, typeCache[pick.GetType()]);
            }
            else if (!currentActionIsIdle || actionStack.Count == 0)
            {
                var pick = idleActions[manager.NextInt(idleActions.Count)];
                AddAndClearStack(pick.GetAction(), true, true, 0f, typeCache[pick.GetType()]);
            }
        }

        movement.Move(movementTarget);
        // Reset after each move, so a target set by an action lasts only for one Update.
        movementTarget = GetPos();
    }

    public virtual WorldObject[] GetSensed() { return sensedFlat; }

    public float currentActionPriority
    {
        get { return currentPriority; }
    }

    //--run all the current stack level
    private bool ProcessCurrent()
    {
        // An empty stack resets the interruptible flag and the priority, so AddAndClearStack
        // accepts any new action.
        if (actionStack.Count == 0)
        {
            currentActionIsInterruptible = true;
            currentPriority = 0f;
            return false;
        }
        var next = actionStack.Peek();

        // Only the top coroutine advances, one step per call. A yielded IEnumerator is pushed and
        // starts on the next call, and a finished coroutine is popped so its parent resumes on the
        // call after. The method returns true while anything remains.
        if (next.MoveNext())
        {
            var yeild = next.Current;
            if (yeild != null)
                actionStack.Push(yeild as IEnumerator);
        }//, run the next step in the stack. all yeilds one frame, if yeild an action, run the action
        else
            actionStack.Pop();

        return actionStack.Count > 0;

        //run the top action
        //  If the action stack is done, clear and exit
        //  Otherwise, get the next coroutine
        //  Do a move next on the courotine
        //      If it is done, the coroutine pops off the stack
        //      If it yeilds a non-null, the null action gets added
    }

    public void AddAndClearStack(IEnumerator action, bool idle, bool interruptible, float priority, string actionName)
    {
        // A non-interruptible action blocks every replacement until its stack empties and
        // ProcessCurrent resets the flag.
        if(currentActionIsInterruptible == false)
            return;
        // A lower priority than the running action is rejected; an equal priority replaces it.
        if(priority < currentPriority)//late frame interrupts can break co
            return;

        currentActionIsInterruptible = interruptible;
        lastAction2 = lastAction;
        lastAction = actionName;
        currentActionIsIdle = idle;
        currentPriority = priority;
        lastActionTriggerTime = manager.time;
        // The whole stack, nested coroutines included, is dropped for the new action.
        actionStack.Clear();
        actionStack.Push(action);
    }

    public void Interact(ulong interactor, PettingReader request)
    {
        // Forwards the interaction to every interactable property, in property order.
        for (var i = 0; i < interactees.Count; i++)
        {
            interactees[i].Interact(interactor, request);
        }
    }

    #region Pet Actions

    private const int movementBufferSize = 8;
    /// <summary>
    /// Rolling window of the last 8 per-step distances, which GotoObject uses to end when the pet
    /// has barely moved.
    /// </summary>
    private float[] movementBuffer = new float[movementBufferSize];
    private int movementBufferIndex;
    [Debug] private float movementSum;
    private const int followIdleTimeout = 1000;
    public IEnumerator GotoObject(ulong id, float timeout, float movementSpeedMultiplier = 1f, float additionalDistance = 0f, bool useStopDistance = true, Func<bool> keepMoving = null)
    {
        float startTime = manager.time;
        var other = manager.GetWorldObject(id);
        // Each slot is seeded with 10 and the sum with 80 (8 × 10), so the 0.08 cutoff can only
        // trigger once real steps have replaced all eight seeds.
        for (int i = 0; i < movementBufferSize; i++)
            movementBuffer[i] = 10f;
        movementBufferIndex = 0;
        movementSum = 80f;
        float movementStopCutoff = 0.08f;
        var lastPos = GetPos();
        while (startTime + timeout > manager.time)
        {
            if (other == null || other.destroyedOrDisconnected)
                break;
            QueueAnimation(PetViewer.AnimStates.Moving);
            // The client speed lies halfway between 1 and the real multiplier; for example, 5
            // gives 1 + 4 × 0.5 = 3.
            SetClientMoveSpeed(1 + ((movementSpeedMultiplier - 1) * 0.5f));
            var me = GetPos();
            var them = other.GetPos();
            var delta = them - me;
            // The height difference is dropped, so the pet steers only on the horizontal plane.
            delta.y = 0;
            movement.MoveTowards(delta.normalized, movementSpeedMultiplier);

            // Distance covered since the previous step; lastPos starts at the position the
            // coroutine began from.
            var moved = (lastPos - me).magnitude;
            movementSum += moved;
            // The slot being overwritten is subtracted, so movementSum stays equal to the total of
            // the buffer.
            movementSum -= movementBuffer[movementBufferIndex];
            movementBuffer[movementBufferIndex] = moved;
            movementBufferIndex++;
            movementBufferIndex %= movementBufferSize;

            float stopDistance;
            if (useStopDistance)
                stopDistance = (item.worldRadius + other.item.worldRadius + additionalDistance);
            else
                stopDistance = additionalDistance;

            delta = them - me;
            // Ends on arrival, when recent movement totals less than the cutoff, or when
            // keepMoving returns false; the loop condition handles the timeout.
            if (delta.flatMagnitude < stopDistance || movementSum < movementStopCutoff || keepMoving != null && keepMoving() == false)
                break;
            lastPos = me;
            yield return null; 
        }
    }

    public IEnumerator MoveForTime(v3 direction, float moveTime, float moveSpeedMultiplier = 1f)
    {
        float startTime = manager.time;
        // Pushes in one fixed direction on every step until moveTime of manager.time has passed.
        while (startTime + moveTime > manager.time)
        {
            QueueAnimation(PetViewer.AnimStates.Moving);
            SetClientMoveSpeed(moveSpeedMultiplier);
            movement.MoveTowards( direction, moveSpeedMultiplier);
            yield return null;
        }
    }

    public IEnumerator WaitTime(float time)
    {
        float startTime = manager.time;
        // Yields once per Update until the time has elapsed; a time of 0 or less finishes without
        // yielding.
        while (manager.time - startTime < time)
        {
            yield return null;
        }
    }

    public IEnumerator Follow(ulong id)
    {
        float followMinDistance = 2f;
        float followMaxDistance = 8f;//perhaps generic classes for these
        var obj = manager.GetWorldObject(id);
        // An id that resolves to no object ends the coroutine at once.
        if (obj == null) yield break;
        var lastOtherPos = obj.GetPos();
        var followIdleTicks = 0;
        float followMinSqr = followMinDistance * followMinDistance;
        float followMaxSqr = followMaxDistance * followMaxDistance;
        float lastRun = manager.time;
        while (!obj.destroyedOrDisconnected)
        {
            var me = GetPos();
            var vectorToFollowed = obj.GetPos() - me;

            // Counts every loop pass on which the followed object's position was unchanged;
            // reaching followIdleTimeout ends the follow.
            if (lastOtherPos == obj.GetPos())
                followIdleTicks++;
            lastOtherPos = obj.GetPos();
            if (followIdleTicks >= followIdleTimeout) { yield break; }
            // Far away, the pet runs over with GotoObject at five times speed and then idles for
            // WaitTime(2); otherwise it turns toward the object and waits one unit.
            if (vectorToFollowed.sqrMagnitude > followMaxSqr || (manager.time - lastRun > 8 && vectorToFollowed.magnitude > followMinSqr))
            {
                // Yielding the coroutine pushes it onto the brain's action stack, so Follow
                // resumes only after GotoObject finishes.
                yield return GotoObject(id, 20, 5f, followMinSqr);
                QueueAnimation(PetViewer.AnimStates.Idle);
                yield return WaitTime(2);
            }
            else
            {
                //gotta be able to run for several seconds before he lags
                movement.SetRotFacing(vectorToFollowed);
                QueueAnimation(PetViewer.AnimStates.Idle);
                yield return WaitTime(1);
            }
            yield return null;
        }
    }

    #endregion

    public bool ReachedDestination(ulong id, float additionalDistance = 0f, bool useStopDistance = true)
    {
        var other = manager.GetWorldObject(id);
        // A missing or destroyed object counts as not reached.
        if (other == null || other.destroyedOrDisconnected)
            return false;
        var vectorToFollowed = other.GetPos() - GetPos();
        vectorToFollowed.y = 0;
        var delta = vectorToFollowed;
        float stopDistance = 0.001f;
        if (useStopDistance)
            stopDistance = (item.worldRadius + other.item.worldRadius + additionalDistance);
        else
            stopDistance = additionalDistance;
        // Uses the same stop distance as GotoObject but compares squared lengths, so no square
        // root is taken.
        stopDistance = stopDistance * stopDistance;
        return (delta.sqrMagnitude <= stopDistance);

    }

    public override void SetSubscription(ViewSubscription sub)
    {
        base.SetSubscription(sub);
        // The MBox instances themselves are registered here, and the setters below set the same
        // key again after each change.
        subscription.SetKey("PetViewerToggles", currentToggle);
        subscription.SetKey("PetViewerSpeedMul", lastMoveSpeed);
        subscription.SetKey("PetViewerAnim", queuedAnimState);
        subscription.SetKey(SKEY_FollowerSoundOverride, soundOverride);
    }

    public void QueueAnimation(PetViewer.AnimStates state)
    {
        // prevQueued keeps the last different state, so queuing the same state again does not
        // overwrite it.
        if (queuedAnimState.value != (byte)state)
            prevQueued.value = queuedAnimState.value;
        queuedAnimState.value = (byte)state;
        if (subscription != null) { subscription.SetKey("PetViewerAnim", queuedAnimState); }
    }

    public void SetToggle(PetViewer.ViewToggles toggle, bool onOff)
    {
        // Toggles are bit flags in one int; for example, setting a flag of 4 on value 1 gives 5,
        // and clearing it gives 1 again.
        if (onOff)
            currentToggle.value |= (int)toggle;
        else
            currentToggle.value &= ~(int)toggle;
        
        if (subscription != null) { subscription.SetKey("PetViewerToggles", currentToggle); }
    }

    public void SetClientMoveSpeed(float multiplier)
    {
        lastMoveSpeed.value = multiplier;
        
        if (subscription != null) { subscription.SetKey("PetViewerSpeedMul", lastMoveSpeed); }
    }
}
