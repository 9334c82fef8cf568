/*
 * Each update of the animator state, writes one float parameter times multiplier into another
 * parameter.
 */
using UnityEngine;

public class ValueMultiplier : StateMachineBehaviour
{
 	public string valueName;
 	public string outputName;
 	public float multiplier;
 
 	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
 	{
 		var val = animator.GetFloat(valueName);
 
 		animator.SetFloat(outputName, multiplier * val);
 	}
}
