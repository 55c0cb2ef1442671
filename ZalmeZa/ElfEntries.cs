/*
 * Small value types for ELF data: a dynamic-section tag and value pair, an address resolved to a
 * module and displacement, and an attribute that holds two types.
 */
#region Using Directives

using System;

#endregion //#region Using Directives

public struct TypeValuePair
{
  public ulong TagCode;
  public ulong Value;

  public ElfDynamicTag Tag
  {
    // Only the low 32 bits of the tag code are kept, so 0x1_0000_0005 becomes tag 5.
    get { return (ElfDynamicTag)(int)TagCode; }
  }

  public override string ToString()
  {
    return string.Format("{0} = {1:x8}", Tag, Value);
  }
}

public struct SymbolAddressInfo
{
  public ulong Address;
  public int Kind;
  public int ModuleIndex;
  public ulong? Displacement;

  public bool HasKind
  {
    get { return Kind != 0; }
  }

  public override string ToString()
  {
    // A missing displacement is printed as 0.
    return string.Format("0x{0:x8} => #{1}+0x{2:x} (Type={3})", Address, ModuleIndex, Displacement.GetValueOrDefault(), Kind);
  }
}

internal class TypePairAttribute : Attribute
{
  public readonly Type FirstType;
  public readonly Type SecondType;

  public TypePairAttribute(Type firstType, Type secondType)
  {
    FirstType = firstType;
    SecondType = secondType;
  }
}
