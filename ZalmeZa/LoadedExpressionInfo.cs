/*
 * Pairs an expression's full name with its parent expression id and gives the pair value equality,
 * hashing and a record-style string form. Both parts can be reassigned through the property
 * setters.
 */
using System;
using System.Collections.Generic;
using System.Text;

public struct LoadedExpressionInfo : IEquatable<LoadedExpressionInfo>
{
    string m_FullName;
    int m_ParentExpressionID;

    public LoadedExpressionInfo(string fullName, int parentExpressionId)
    {
        m_FullName = fullName;
        m_ParentExpressionID = parentExpressionId;
    }

    public string FullName
    {
        get { return m_FullName; }
        set { m_FullName = value; }
    }

    public int ParentExpressionId
    {
        get { return m_ParentExpressionID; }
        set { m_ParentExpressionID = value; }
    }

    /// <summary>
    /// Produces, for example, "LoadedExpressionInfo { FullName = a.b, ParentExpressionID = 3 }"; a
    /// null name prints as empty.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("LoadedExpressionInfo");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("FullName = ");
        builder.Append((object)FullName);
        builder.Append(", ParentExpressionID = ");
        builder.Append(ParentExpressionId.ToString());
        return true;
    }

    public static bool operator ==(LoadedExpressionInfo left, LoadedExpressionInfo right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(LoadedExpressionInfo left, LoadedExpressionInfo right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Combines both fields, so equal values hash alike, and a null name hashes as 0. Changing a
    /// property on a copy used as a dictionary key changes its hash.
    /// </summary>
    public override int GetHashCode()
    {
        return EqualityComparer<string>.Default.GetHashCode(m_FullName) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(m_ParentExpressionID);
    }

    public override bool Equals(object obj)
    {
        return obj is LoadedExpressionInfo && Equals((LoadedExpressionInfo)obj);
    }

    /// <summary>
    /// Ordinal string comparison plus id equality, so two default instances are equal.
    /// </summary>
    public bool Equals(LoadedExpressionInfo other)
    {
        return EqualityComparer<string>.Default.Equals(m_FullName, other.m_FullName) && EqualityComparer<int>.Default.Equals(m_ParentExpressionID, other.m_ParentExpressionID);
    }

    public void Deconstruct(out string fullName, out int parentExpressionId)
    {
        fullName = FullName;
        parentExpressionId = ParentExpressionId;
    }
}
