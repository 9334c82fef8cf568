/*
 * Designer-set values that a Resource copies when it is constructed.
 */
using UnityEngine;

public class ResourceParameters : ScriptableObject
{
   public Item item;
   public Item leaveOnDestroy;
   public int countLow;
   public int countHigh;
   public int miningInterval;
}
