/// <summary>
/// Something ObjectPool can reuse. Reset runs when the object goes back to the pool and must leave
/// it ready for its next owner.
/// </summary>
public interface IPoolable
{
    void Reset();
}
