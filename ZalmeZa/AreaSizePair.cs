/*
 * Immutable generic pair with value equality, so it can serve as a dictionary or set key; ToString
 * labels the two parts Area and Size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

sealed class AreaSizePair<TParentKey, TChildKey>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
	readonly TParentKey _ParentKey;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	readonly TChildKey _ChildKey;

	[DebuggerHidden]
	public AreaSizePair(TParentKey parent, TChildKey child)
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
		// Equal only to another instance of the same closed type whose two parts match under their
		// default comparers; null parts are allowed and compare equal to each other.
		AreaSizePair<TParentKey, TChildKey> kv = obj as AreaSizePair<TParentKey, TChildKey>;
		return (object)this == (object)kv || (kv != null && EqualityComparer<TParentKey>.Default.Equals(_ParentKey, kv._ParentKey) && EqualityComparer<TChildKey>.Default.Equals(_ChildKey, kv._ChildKey));
	}
	
	[DebuggerHidden]
    public override int GetHashCode()
    {unchecked {
		// The seed and multiplier fold both parts' hashes into one value in order; unchecked lets
		// the products wrap instead of throwing.
		int hashCode = -1988463294;
		hashCode = hashCode * -1521134295 + EqualityComparer<TParentKey>.Default.GetHashCode(_ParentKey);
		hashCode = hashCode * -1521134295 + EqualityComparer<TChildKey>.Default.GetHashCode(_ChildKey);
		return hashCode;
    }}

    
	[DebuggerHidden]
	public override string ToString() {return string.Format("{{ Area = {0}, Size = {1} }}", _ParentKey, _ChildKey);}
	
}
