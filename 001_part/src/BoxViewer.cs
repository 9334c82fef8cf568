/*
 * Reports a crate's stack count. It prefers the server's crateStack value when a subscription
 * provides one, and otherwise uses the locally expected count.
 */
using UnityEngine;

public class BoxViewer : FreeMovementNodeViewer
{
    private int expectedStack;

    public void SetExpectedStack(int expected)
    {
        expectedStack = expected;
    }

    public int GetStack()
    {
        int stack = expectedStack;

        if (subscription != null)
        {
            if (subscription.TryGetStructKey("crateStack", out int serverStack))
            {
                stack = serverStack;
            }
        }
        return stack;
    }
}
