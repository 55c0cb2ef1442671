/*
 * Maps enum member names to values of T1 by reflecting over the enum's public static fields. Each
 * closed generic type builds its dictionaries once, in static initializers. ParseEnum matches
 * names exactly, while the nested class keeps its own table with an invariant-culture,
 * case-insensitive comparer. Both return null for a null or unknown name instead of throwing.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using System.Reflection;

[CacheEntity]
public class EnumLookup<T1> where T1 : struct, Enum
{
  static Dictionary<string, T1> valuesByName = typeof(T1).GetFields(BindingFlags.Static | BindingFlags.Public).ToOverridingDictionary(field => field.Name, field => (T1)field.GetValue(null));

  public static T1? ParseEnum(string name)
    {
        if ((name != null) && (valuesByName.TryGetValue(name, out var value)))
            return value;
        return null;
    }

    public static class CaseInsensitiveEnumLookup
    {
        static Dictionary<string, T1> valuesByName = typeof(T1).GetFields(BindingFlags.Static | BindingFlags.Public).ToOverridingDictionary(field => field.Name, field => (T1)field.GetValue(null), StringComparer.InvariantCultureIgnoreCase);

        public static T1? ParseEnumIgnoreCase(string name)
        {
            if ((name != null) && (valuesByName.TryGetValue(name, out var value)))
                return value;
            return null;
        }
    }
}
