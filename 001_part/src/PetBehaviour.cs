/*
 * Abstract property for pets that reports a needs value and supplies a coroutine through Run.
 */
using System.Collections;

public abstract class PetBehaviour : WorldObjectProperty
{
    public abstract float NeedsValue();
    public abstract IEnumerator Run();
}
