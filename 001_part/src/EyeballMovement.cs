/*
 * Makes an object glance around. It holds a rotation for gazeTime plus a random extra, then slerps
 * over gazeMoveTime to a new random rotation within gazeMovementX and gazeMovementY of its
 * starting Euler angles. In both states, nextMove holds the time the current state ends.
 */
using UnityEngine;

public class EyeballMovement : MonoBehaviour
{
    enum State
    {
        Looking, Moving
    }

    public float gazeTime;
    public float gazeTimeRandomAdd;
    public float gazeMoveTime;
    public float gazeMovementX;
    public float gazeMovementY;

    float initialX;
    float initialY;
    Quaternion initialRot;
    Quaternion prevRot;
    Quaternion nextRot;
    float nextMove;

    State state;

    void Start()
    {
        // These Euler angles come back in the 0 to 360 range, so the random ranges are centred on
        // those values.
        initialX = transform.localRotation.eulerAngles.x;
        initialY = transform.localRotation.eulerAngles.y;

        nextMove = Time.time + gazeTime;

        state = State.Looking;
    }

    void Update()
    {
        switch (state)
        {
            case State.Looking:
                {
                    if (Time.time > nextMove)
                    {
                        state = State.Moving;

                        // The move starts from wherever the object is now, not from its initial
                        // rotation.
                        prevRot = transform.localRotation;

                        nextRot = Quaternion.Euler(Random.Range(initialX - gazeMovementX, initialX + gazeMovementX),
                                                                  Random.Range(initialY - gazeMovementY, initialY + gazeMovementY),
                                                                  transform.localRotation.eulerAngles.x);

                        nextMove = Time.time + gazeMoveTime;

                    }
                }
                break;
            case State.Moving:
                {
                    if (Time.time > nextMove)
                    {
                        state = State.Looking;

                        // Waits between gazeTime and gazeTime + gazeTimeRandomAdd, since
                        // Random.value lies in 0 to 1.
                        nextMove = Time.time + gazeTime + (gazeTimeRandomAdd * Random.value);
                        break;
                    }
                    else
                    {
                        // dist is the fraction of the move done. With gazeMoveTime 0.5 and 0.2 s
                        // left, dist is 1 - 0.4 = 0.6.
                        float dist = 1f - (nextMove - Time.time) / gazeMoveTime;

                        transform.localRotation = Quaternion.Slerp(prevRot, nextRot, dist);
                    }
                }
                break;
        }
    }
}
