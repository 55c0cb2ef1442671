/*
 * Value types that name outline nodes: a local name with display rules, a symbol ID from the
 * parser, and a reference made of one component per level. A reference with a valid symbol ID is
 * compared, hashed and printed by that ID alone; otherwise its components decide. Each component
 * gives a coarse key made of type and name, and a fine key that adds disambiguation and repeat
 * number.
 */
using System;
using System.Linq;
using System.Text;
using MeldeTia.Tools;

namespace ZalmeZa.Parsing.SemanticOutline
{
	public struct LocalVisitableNodeName
	{
		public readonly string                   NodeType;
		public readonly string                   PrimaryName;
		public readonly string                   Disambiguation;
		public readonly VisitableNameFlags       Flags;

		public LocalVisitableNodeName(string type, string name, VisitableNameFlags flags = VisitableNameFlags.None, string disambiguation = null)
		{
			NodeType    = type;
			PrimaryName = name;
			Disambiguation = disambiguation;
			Flags       = flags;
		}

		/// <summary>
		/// A null PrimaryName gives the type in parentheses. Otherwise the type is prefixed only
		/// when NodeTypeAlwaysVisible is set, and IsFunction appends parentheses: type "function"
		/// and name "Run" with both flags give "function Run()".
		/// </summary>
		public string    UserFriendlyName
		{
			get
			{
				if (PrimaryName == null)
					return "(" + NodeType + ")";
				StringBuilder builder = new StringBuilder();
				if (!string.IsNullOrEmpty(NodeType) && (Flags & VisitableNameFlags.NodeTypeAlwaysVisible) != 0)
					builder.Append(NodeType + " ");
				builder.Append(PrimaryName);
				if ((Flags & VisitableNameFlags.IsFunction) != 0)
					builder.Append("()");
				return builder.ToString();
			}
		}

		public string    NameWithType => StringHelpers.JoinNonEmpty(" ", NodeType, PrimaryName);
		public bool      IsValid      => PrimaryName != null;
		public override string ToString() => UserFriendlyName;
	}

	public struct DriverSpecificSymbolID
	{
		public string RawName;
		public string PrimaryName;

		public bool IsValid => RawName != null;

		/// <summary>
		/// Only RawName counts for equality and hashing, and PrimaryName is display text only. Two
		/// default IDs compare equal.
		/// </summary>
		public static bool operator ==(DriverSpecificSymbolID v1, DriverSpecificSymbolID v2) => v1.RawName == v2.RawName;
		public static bool operator !=(DriverSpecificSymbolID v1, DriverSpecificSymbolID v2) => !(v1 == v2);
		public override int  GetHashCode() => RawName?.GetHashCode() ?? 0;
		public override bool Equals(object obj) => obj is DriverSpecificSymbolID && ((DriverSpecificSymbolID)obj).RawName == RawName;
		public override string ToString() => PrimaryName ?? RawName;

		public CanonicalSymbolID ToCanonicalID() => new CanonicalSymbolID { Value = RawName };
	}

	public struct VisitableNodeReference
	{
		public Component[]              Components;
		public DriverSpecificSymbolID DriverSpecificID;
		public bool                     IsValid => DriverSpecificID.IsValid || !Components.IsNullOrEmpty();
		/// <summary>
		/// For empty Components, LastOrDefault yields a default Component, so the name comes out
		/// null.
		/// </summary>
		public string PrimaryName => DriverSpecificID.PrimaryName ?? Components?.LastOrDefault().Name;

		public override string ToString()
		{
			if (DriverSpecificID.IsValid)
				return DriverSpecificID.ToString();
			return string.Join(".", Components.EnsureNotNull().ArraySelect(c => c.ToString()));
		}

		public override bool Equals(object obj)
		{
			if (obj is VisitableNodeReference)
			{
				var dest = (VisitableNodeReference)obj;
				return this == dest;
			}

			return false;
		}

		/// <summary>
		/// XOR of the component hashes ignores order, which still agrees with ==, because equal
		/// references have equal components in the same order.
		/// </summary>
		public override int GetHashCode()
		{
			if (DriverSpecificID.IsValid)
				return DriverSpecificID.GetHashCode();
			var hashCode = 0;
			foreach (var c in Components.EnsureNotNull())
				hashCode ^= c.GetHashCode();
			return hashCode;
		}

		public static bool operator ==(VisitableNodeReference v1, VisitableNodeReference v2)
		{
			// A valid ID on either side settles equality, so a reference with an ID never equals
			// one without an ID, whatever their components.
			if (v1.DriverSpecificID.IsValid || v2.DriverSpecificID.IsValid)
				return v1.DriverSpecificID == v2.DriverSpecificID;
			// A null array and an empty array count as different here, because a null length never
			// equals 0.
			if (v1.Components?.Length != v2.Components?.Length)
				return false;
			if (v1.Components == null && v2.Components == null)
				return true;
			for (var i = 0; i < v1.Components.Length; i++)
				if (v1.Components[i] != v2.Components[i])
					return false;
			return true;
		}

		public static bool operator !=(VisitableNodeReference v1, VisitableNodeReference v2) => !(v1 == v2);

		public struct Component
		{
			public          string Name;
			public          string Type;
			public          string Disambiguation;
			public          int    RepeatNumber;
			/// <summary>
			/// Concatenating a null Type leaves a leading space before the name.
			/// </summary>
			public string LowDetailKey => Type + " " + Name;

			/// <summary>
			/// Disambiguation is appended with no separator, and the repeat number only when it is
			/// nonzero: type "method", name "Run", disambiguation "(int)" and repeat 2 give "method
			/// Run(int)`2".
			/// </summary>
			public string HighDetailKey => Type + " " + Name + Disambiguation + (RepeatNumber == 0 ? "" : $"`{RepeatNumber}");
			public Component(LocalVisitableNodeName luv, int repeatNumber = 0)
			{
				this.Name = luv.PrimaryName;
				this.Type = luv.NodeType;
				this.Disambiguation = luv.Disambiguation;
				this.RepeatNumber = repeatNumber;
			}

			public bool IsValid => Name != null || Type != null;

			public override string ToString() => Name ?? "???";

			public static bool operator ==(Component c1, Component c2) => c1.Name == c2.Name && c1.Type == c2.Type && c1.Disambiguation == c2.Disambiguation && c1.RepeatNumber == c2.RepeatNumber;
			public static bool operator !=(Component c1, Component c2) => c1.Name != c2.Name || c1.Type != c2.Type || c1.Disambiguation != c2.Disambiguation || c1.RepeatNumber != c2.RepeatNumber;
		}
	}
}
