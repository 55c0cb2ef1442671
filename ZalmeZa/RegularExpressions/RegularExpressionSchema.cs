/*
 * Describes a named record layout with an ID, a title, a description and typed fields. Rules in
 * the expression sheet point to a schema through its ID.
 */
using System;
using MeldeTia.Tools;

namespace ZalmeZa.RegularExpressions
{
    public class RegularExpressionSchema
    {
        public string ID;
        public string Title;
        public string Description;
        public Field[] Fields;

        public struct Field
        {
            public FieldType Type;
            public string Name;
            public string Description;

            public override string ToString()
            {
                return Name;
            }
        }

        public enum FieldType
        {
            String,
            Integer
        }
    }
}
