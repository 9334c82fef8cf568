/// <summary>
/// Pairs an integer key with an object; Reset drops only the object reference and leaves the key as
/// it is.
/// </summary>
public class SubscriptionPair : IPoolable
{
    public int key;
    public object obj;

    public SubscriptionPair()
    {
    }

    public SubscriptionPair(int key, object obj)
    {
        this.key = key;
        this.obj = obj;
    }

    public void Reset()
    {
        obj = null;
    }

    public override string ToString()
    {
        return key + "\t" + obj;
    }
}
