/*
 * Serializable tree of regex rules. The sheet holds schemas and top-level items; an item is a
 * rule, a fixed rule set, or a group that nests further items. Each rule names a schema and maps
 * capture group numbers onto that schema's field names.
 */
using System.Text.RegularExpressions;

namespace ZalmeZa.RegularExpressions
{
    public class RegularExpressionSheet
    {
        public RegularExpressionSchema[] Schemas;
        public Item[] Items;

        /// <summary>
        /// XmlInclude registers the derived classes so XmlSerializer can write and read them
        /// wherever an Item is declared.
        /// </summary>
        [System.Xml.Serialization.XmlInclude(typeof(Rule))]
        [System.Xml.Serialization.XmlInclude(typeof(RuleGroup))]
        [System.Xml.Serialization.XmlInclude(typeof(FixedRuleSet))]
        public abstract class Item
        {
            public string Name;
            protected Item() { }
        }

        public class FixedRuleSet : Item
        {
            public string FixedLayout;
            public Rule[] Rules;
            public string[] TestLines;
            public bool IsEnabled = true;
        }

        public class Rule : Item
        {
            public bool IsEnabled = true;
            public string SchemaID;

            public string TriggerChar;

            public string Triggers;
            
            public string RegularExpression;
            public FieldMapping[] Mappings;
            public string[] TestLines;

            /// <summary>
            /// Returns null when there is no pattern; otherwise it builds a new compiled Regex on
            /// every call.
            /// </summary>
            public Regex CreateRegex() => RegularExpression == null ? null : new Regex(RegularExpression, RegexOptions.Compiled);

            public Rule ShallowClone()
            {
                // MemberwiseClone copies references, so the clone shares the Mappings and
                // TestLines arrays.
                return (Rule)this.MemberwiseClone();
            }
        }

        public class RuleGroup : Item
        {
            public Item[] Children;
        }

        public struct FieldMapping
        {
            public string Field;
            public int GroupIndex;

            public FieldMapping ShallowClone()
            {
                return (FieldMapping)this.MemberwiseClone();
            }

            public override string ToString()
            {
                return $"{GroupIndex} => {Field}";
            }
        }
    }
}
