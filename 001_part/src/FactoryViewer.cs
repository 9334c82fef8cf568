/*
 * Spins fans and turns extra animators on or off according to whether the factory is working,
 * which it reads from the "Factory_StartTime" key. A start time of float.MaxValue counts as not
 * working. When the state changes, a sound plays, except on the first update. The fans ease toward
 * their target speed and wind down to zero after work stops.
 */
using UnityEngine;

public class FactoryViewer : FreeMovementNodeViewer
{
    [Header("Fans")]
    public float targetFanSpeed;

    private float currentFanSpeed;

    public float spinUpSpeed;

    public Transform[] fans;

    public AudioGroup recipeChangedFX;

    [Header("Other Animators")]
    public MonoBehaviour[] otherAnimators;

    /// <summary>
    /// Starts as true, so a factory that is already stopped on the first update still has its
    /// animators turned off.
    /// </summary>
    private bool working = true;

    private bool firstUpdate = true;

    public override void ResetView()
    {
        base.ResetView();
        currentFanSpeed = 0f;
    }

    public override void UpdateView()
    {
        base.UpdateView();
        float num = 0f;
        subscription.TryGetStructKey("Factory_StartTime", out num);
        bool flag = working;
        working = num != float.MaxValue;
        if (flag != working)
        {
            // Skipping the sound on the first update keeps the first view update from playing the
            // recipe-change sound.
            if (!firstUpdate)
            {
                AudioGroupSystem.fxSystem.PlayFXGroup(recipeChangedFX, base.transform.position, 0f);
            }
            for (int i = 0; i < otherAnimators.Length; i++)
            {
                otherAnimators[i].enabled = working;
            }
        }
        firstUpdate = false;
    }

    public void Update()
    {
        // Once the fans have fully stopped on an idle factory, no further work is done here.
        if (working || currentFanSpeed > 0f)
        {
            // Speed moves at most spinUpSpeed per second; for example, spinUpSpeed 90 with
            // deltaTime 0.5 changes it by 45 toward either targetFanSpeed or 0.
            currentFanSpeed = Mathf.MoveTowards(currentFanSpeed, targetFanSpeed * (working ? 1 : 0), spinUpSpeed * Time.deltaTime);
            Vector3 eulers = Vector3.forward * currentFanSpeed * Time.deltaTime;
            for (int i = 0; i < fans.Length; i++)
            {
                fans[i].Rotate(eulers);
            }
        }
    }
}
