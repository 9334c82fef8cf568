/*
 * Holds only the DirectionPair enum: Input, Output, Both or Stack.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MovementNode
{
	public enum DirectionPair {
		Input,
		Output,
		Both,
		Stack
	}
}
