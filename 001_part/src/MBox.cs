/*
 * Wraps one value and flags changes: the setter marks it dirty only for an unequal value, and
 * Clean clears the flag once callers have handled it. Equality and hashing come from the wrapped
 * value.
 */
using System;

/// <summary>
/// Designed to contain value types. Tracks whether or not the value has been changed.
/// </summary>
public class MBox<T> : IHasValue, System.IEquatable<MBox<T>>, IDirtyable where T : System.IEquatable<T>
{
    private T _value;
    private bool dirty;

    public MBox(T init)
    {
        this.value = init;
        // Starts dirty even when init equals default and the setter changed nothing.
        this.dirty = true;
    }

    public T value
    {
        get
        {
            return this._value;
        }
        set
        {
            // Assigning an equal value leaves the dirty flag as it was.
            if (!this._value.Equals(value))
            {
                this._value = value;
                this.dirty = true;
            }
        }
    }

    public object GetValue()
    {
        return this.value;
    }

    public bool Equals(MBox<T> other)
    {
        return other.value.Equals(this.value);
    }

    public bool IsDirty()
    {
        return this.dirty;
    }

    public void Clean()
    {
        this.dirty = false;
    }

    public override bool Equals(object other)
    {
        return other is MBox<T> && this.Equals(other as MBox<T>);
    }

    public override int GetHashCode()
    {
        return this.value.GetHashCode();
    }

    public override string ToString()
    {
        return "MBox: " + this._value.ToString();
    }
}
