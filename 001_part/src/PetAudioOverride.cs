/*
 * Maps each PetAudioType to an inspector-assigned AudioGroup, which PetAudioOnStateChange plays on
 * animator state entry.
 */
using UnityEngine;

public class PetAudioOverride : MonoBehaviour
{
    public AudioGroup Licking;
    public AudioGroup PetMe;
    public AudioGroup PetMe2;
    public AudioGroup Eating;
    public AudioGroup Sleeping;
    public AudioGroup Surprised;

    public AudioGroup GetGroup(PetAudioType type)
    {
        switch (type)
        {
            case PetAudioType.Licking:
                return Licking;

            case PetAudioType.PetMe:
                return PetMe;

            case PetAudioType.PetMe2:
                return PetMe2;
                
                case PetAudioType.Eating:
                    return Eating;

            case PetAudioType.Sleeping:
                return Sleeping;

            case PetAudioType.Surprised:
                return Surprised;

            // Types with no matching field return null.
            default:
                return null;
        }
    }
}
