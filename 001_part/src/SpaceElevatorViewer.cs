/*
 * Plays the elevator launch when the published launch id changes. DoLaunch places a top box and a
 * number of jittered boxes taken from a pool, starts the launch animation and schedules the launch
 * transform to rise after a delay. Update eases the rise toward launchSpeed and returns boxes to
 * the pool once they are farther than killDistance from the viewer. It hides the top box the same
 * way, and ends the animation once the last box is more than four units above the viewer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpaceElevatorViewer : FreeMovementNodeViewer
{
    /// <summary>
    /// Starting value that the first published id is compared with; any different id plays a
    /// launch.
    /// </summary>
    private int lastLaunch = -4;

    [Header("AnimationParameters")]
    public Animator launchAnimator;

    public string launchTrigger;

    public float launchSpeed = 10;

    public float launchAcceleration = 1;

    /// <summary>
    /// currentLaunchAcceleration serves as SmoothDamp's velocity state.
    /// </summary>
    private float currentLaunchSpeed;

    private float currentLaunchAcceleration;

    public float killDistance = 1000;

    public const string LaunchKey = "ele_l";

    public Transform launchTransform;

    public Transform startPosition;

    [Header("BoxConstructionParameters")]
    public GameObject topBoxPrefab;

    public float boxMoveDelay;

    public GameObject boxPrefab;

    public Transform boxConstructionParent;

    public Transform boxConstructionStart;

    public Vector3 boxPositionVariance;

    public float boxRotationVariance;

    public Vector3 boxConstructionOffset;

    public int itemsPerBox;

    private GameObjectPool boxPool = new GameObjectPool();

    private List<GameObject> usedBoxes = new List<GameObject>();

    private GameObject topBox;

    private float launchMoveStartTime = 0;

    public override void UpdateView()
    {
        base.UpdateView();

        if(subscription.TryGetStructKey(LaunchKey, out int lastLaunchID) && lastLaunchID != lastLaunch)
        {
            lastLaunch = lastLaunchID;
            // An id with no matching research still updates lastLaunch but plays nothing.
            var launchedItem = ItemDatabase.singleton.ResearchSearch(lastLaunchID);

            if(launchedItem != null)
            {
                DoLaunch(launchedItem);
            }
        }
    }

    public void DoLaunch(ResearchNode research)
    {
        launchAnimator.SetBool(launchTrigger, true);
        launchMoveStartTime = Time.time + boxMoveDelay;
        launchTransform.position = startPosition.position;

        var len = research.buildItems.Length;
        currentLaunchSpeed = 0;

        int totalRequiredForResearch = 0;
        for(int i = 0; i < research.buildRequirements.Length; i++)
        {
            totalRequiredForResearch += research.buildRequirements[i];
        }

        if(topBox == null)
        {
            topBox = Instantiate(topBoxPrefab);
        }

        topBox.SetActive(true);
        topBox.transform.SetParent(boxConstructionParent, false);
        topBox.transform.position = boxConstructionStart.position;

        // Integer division: requirements 500 and 250 with itemsPerBox 100 give 7 boxes, while 2
        // build items needing 50 in total still give 2. itemsPerBox must not be zero.
        int numBoxesToMake = Mathf.Max(totalRequiredForResearch / itemsPerBox, len);

        // Counting from 1 places the first box one offset step from the top box.
        for(int i = 1; i < numBoxesToMake + 1; i++)
        {
            var box = boxPool.TakeOrNew(NewBox);
            box.SetActive(true);
            box.transform.SetParent(boxConstructionParent, false);

            var positionOffset = UnityEngine.Random.insideUnitSphere;
            positionOffset = Vector3.Scale(positionOffset, boxPositionVariance);

            box.transform.position = boxConstructionStart.position + boxConstructionOffset * i + positionOffset;
            // Random.Range with ints excludes 3, so the angle is 0, 90 or 180 degrees, plus the
            // fixed boxRotationVariance.
            float snappedRotation = UnityEngine.Random.Range(0, 3) * 90;
            box.transform.rotation = Quaternion.AngleAxis(snappedRotation + boxRotationVariance, Vector3.up);

            usedBoxes.Add(box);
        }
    }
	
	public void Update()
    {
        if(Time.time > launchMoveStartTime && usedBoxes.Count > 0)
        {
            currentLaunchSpeed = Mathf.SmoothDamp(currentLaunchSpeed, launchSpeed, ref currentLaunchAcceleration, launchAcceleration);
            // The speed is applied once per frame, not scaled by frame time.
            launchTransform.position = launchTransform.position + Vector3.up * currentLaunchSpeed;
        }

        for(int i = 0; i < usedBoxes.Count; i++)
        {
            var box = usedBoxes[i];
            var distance = box.transform.position - transform.position;

            if(distance.magnitude > killDistance)
            {
                boxPool.GiveBackToPool(box);
                box.SetActive(false);
                usedBoxes.RemoveAt(i);
                // Steps back so the element shifted into slot i is not skipped.
                i--;
            }
        }

        if(topBox != null && topBox.activeSelf)
        {
            if((topBox.transform.position - transform.position).magnitude > killDistance)
            {
                topBox.SetActive(false);
            }
        }

        // Once the most recently added box is more than 4 units above the viewer, the launch
        // animation flag is cleared.
        if(usedBoxes.Count > 0 && (usedBoxes[usedBoxes.Count - 1].transform.position.y > transform.position.y + 4))
        {
            launchAnimator.SetBool(launchTrigger, false);
        }
    }

    private GameObject NewBox()
    {
        return Instantiate(boxPrefab);
    }
}
