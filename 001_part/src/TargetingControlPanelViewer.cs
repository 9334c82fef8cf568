/*
 * Shows a builder's predicted ballistic arc and landing point while a player drives this control
 * panel. StartDriving caches the builder parameters and the launch point, then shows the line and
 * marker. DrivingControls runs each tick: it smooths the control input, computes the target, and
 * samples the arc. StopDriving hides both again.
 */
using UnityEngine;

public class TargetingControlPanelViewer : ManualControlPanelViewer
{
    /// <summary>
    /// The number of segments, so the arc has one more point than this.
    /// </summary>
    const int trajectoryCount = 10;

    public LineRenderer trajectoryLine;
    public Transform endPoint;

    Vector3 startPos;
    BuilderParameters builderInfo;

    /// <summary>
    /// Velocity state that SmoothDamp keeps between ticks.
    /// </summary>
    Vector2 controlVelo = Vector2.zero;
    Vector2 usingControlPos = Vector2.zero;

	public void Start()
	{
        // The line and the end marker stay hidden until driving starts.
        endPoint.gameObject.SetActive(false);
        trajectoryLine.gameObject.SetActive(false);
    }

    public override void StartDriving(ulong player)
	{
        base.StartDriving(player);

        builderInfo = linkedViewer.item.buildParameters as BuilderParameters;
        // The build offset is rotated into world space; this position stays fixed for the whole
        // driving session.
        startPos = linkedViewer.transform.position + linkedViewer.transform.rotation * (Vector3)builderInfo.buildOffset;

        trajectoryLine.gameObject.SetActive(true);
        // Positions are given in world space, so the line's own transform is kept at the origin.
        trajectoryLine.transform.position = Vector3.zero;
        endPoint.gameObject.SetActive(true);
    }

    protected override void DrivingControls()
	{
        base.DrivingControls();

        Vector3[] pos = new Vector3[trajectoryCount + 1];
        v2 inputPos;
        linkedViewer.subscription.TryGetStructKey<v2>("builder_controlPos", out inputPos);
        // Eases the displayed aim toward the raw input over about 0.1 seconds.
        usingControlPos = Vector2.SmoothDamp(usingControlPos, inputPos.vector2, ref controlVelo, 0.1f);

        var targetPos = (v3)Builder.BuildPosControlled((v3)(startPos), 
            (quat)linkedViewer.transform.rotation, 
            builderInfo.buildOffset, builderInfo.buildDistance, builderInfo.buildWidth, (v2)usingControlPos);

        // The launch point is recomputed from the current transform, while the target uses the
        // startPos cached in StartDriving.
        var info = MathHelper.CalculateBallisticInfo((v3)(linkedViewer.transform.position + linkedViewer.transform.rotation * (Vector3)builderInfo.buildOffset), targetPos, quat.identity, quat.identity, v3.right);

        for (int i = 0; i < trajectoryCount + 1; i++)
        {
            // Samples time evenly from 0 to usingT; with usingT = 2, the steps are 0.2 apart.
            float t = (i) * ((info.usingT) / trajectoryCount);

            v3 outPos;
            quat outRot;
            MathHelper.BallisticTrajectory(info, t, out outPos, out outRot);

            pos[i] = (Vector3)outPos;
        }

        // The marker sits on the final sample, which is the landing point.
        endPoint.transform.position = pos[trajectoryCount];

        trajectoryLine.useWorldSpace = true;
        trajectoryLine.positionCount = trajectoryCount + 1;
        trajectoryLine.SetPositions(pos);
    }

    public override void StopDriving()
	{
        base.StopDriving();

        trajectoryLine.gameObject.SetActive(false);
        endPoint.gameObject.SetActive(false);
    }

    public override Vector3 GetVisualTarget()
    {
        WorldObjectViewer wov;
        // Uses the raw, unsmoothed input and the viewer's own position rather than the offset
        // launch point.
        linkedViewer.subscription.TryGetStructKey("builder_controlPos", out v2 inputPos);
        wov = linkedViewer;


        BuilderParameters info = wov.item.buildParameters as BuilderParameters;
        var targetPos = (v3)Builder.BuildPosControlled((v3)wov.transform.position,
            (quat)wov.transform.rotation,
            info.buildOffset, info.buildDistance, info.buildWidth, inputPos);

        return (Vector3)targetPos;

    }
}
