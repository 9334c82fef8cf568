/*
 * Exposes one float reading of happiness as a percentage.
 */
using UnityEngine;

public interface IHappinessCategory
{
    float CurrentHappinessPercentage();
}
