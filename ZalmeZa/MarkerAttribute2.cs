/*
 * Attribute with no data; only its presence on a target matters.
 */
using System;

public class MarkerAttribute2: Attribute
{ 
    public MarkerAttribute2()
    {
    }
}
