/*
 * Base for the fallback actions PetBrain runs when no scored action qualifies; one is chosen at
 * random and runs as interruptible at priority 0.
 */
using System.Collections;

public abstract class PetIdleAction : WorldObjectProperty
{
    public abstract IEnumerator GetAction();
}
