/*
 * Immutable generic parent and child pair with value equality, usable as a hash key; ToString
 * labels the parts Parent and Child.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

sealed class ParentChildPair<TParentKey, TChildKey> 
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	readonly TParentKey _ParentKey;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	readonly TChildKey _ChildKey;

	[DebuggerHidden]
    public ParentChildPair(TParentKey parent, TChildKey child)
    {
		_ParentKey = parent;
		_ChildKey = child;
    }

    public TChildKey ChildKey
    {
        get { return _ChildKey; }
    }

    public TParentKey ParentKey
    {
        get { return _ParentKey; }
    }

	[DebuggerHidden]
	public override bool Equals(object obj)
	{
		// The as-cast makes instances of any other type unequal, AreaSizePair included. Two
		// separate instances are equal when their parents and children match under the default
		// comparers.
		ParentChildPair<TParentKey, TChildKey> kv = obj as ParentChildPair<TParentKey, TChildKey>;
		return (object)this == (object)kv || (kv != null && EqualityComparer<TParentKey>.Default.Equals(_ParentKey, kv._ParentKey) && EqualityComparer<TChildKey>.Default.Equals(_ChildKey, kv._ChildKey));
	}

	[DebuggerHidden]
    public override int GetHashCode() {unchecked {
		// Both hashes are combined in order, so swapping parent and child usually changes the
		// result; unchecked lets the arithmetic wrap on overflow.
		int hashCode = -1122313160;
		hashCode = hashCode * -1521134295 + EqualityComparer<TParentKey>.Default.GetHashCode(_ParentKey);
		hashCode = hashCode * -1521134295 + EqualityComparer<TChildKey>.Default.GetHashCode(_ChildKey);
		return hashCode;
    }}
    
	[DebuggerHidden]
	public override string ToString() {return string.Format("{{ Parent = {0}, Child = {1} }}", _ParentKey, _ChildKey);}
	
}
