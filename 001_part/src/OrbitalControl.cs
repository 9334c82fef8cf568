/*
 * Orbits the camera around an OrbitalInfo target using input axes. It keeps the camera on a sphere
 * whose radius is targetDistance plus the target's size and turns it to face the target's center.
 * Size and center are eased toward the target's values at targetCorrectionSpeed per second, so
 * changes in the target glide instead of jumping.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class OrbitalControl : MonoBehaviour
{
    public float rotationSpeed;
    public float targetDistance;
    public float targetCorrectionSpeed;

    public OrbitalInfo target;
    private float rotX, rotY;
    private float usedSize = 1f;

    // Smoothed center of the target the camera looks at
    private Vector3 targetCenter;

    private void Start()
    {
        usedSize = target.GetSize();
    }

    void Update()
    {
        // All input and camera updates pause while an InputField is selected, so typing does not
        // move the camera.
        if (EventSystem.current.currentSelectedGameObject == null || EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() == null)
        {
            rotX += rotationSpeed * Input.GetAxis("Horizontal") * Time.deltaTime;
            rotY += rotationSpeed * Input.GetAxis("Forward") * Time.deltaTime;
            // Pitch stays just under ±90°, so the view direction never lines up with Vector3.up,
            // where LookRotation has no defined roll.
            rotY = Mathf.Clamp(rotY, -(Mathf.PI / 2f - 0.01f), Mathf.PI / 2f - 0.01f);

            usedSize = Mathf.MoveTowards(usedSize, target.GetSize(), targetCorrectionSpeed * Time.deltaTime);

            float targetOffset = targetDistance + usedSize;

            // Spherical to Cartesian: with rotX = 0 and rotY = 0, the camera sits targetOffset
            // along +X from the center.
            Vector3 positionOffset = new Vector3(Mathf.Cos(rotX) * targetOffset * Mathf.Cos(rotY), targetOffset * Mathf.Sin(rotY), Mathf.Sin(rotX) * targetOffset * Mathf.Cos(rotY));

            targetCenter = Vector3.MoveTowards(targetCenter, target.GetCenter(), targetCorrectionSpeed * Time.deltaTime);

            gameObject.transform.position = targetCenter + positionOffset;
            gameObject.transform.rotation = Quaternion.LookRotation(targetCenter - gameObject.transform.position, Vector3.up);
        }
    }
}
