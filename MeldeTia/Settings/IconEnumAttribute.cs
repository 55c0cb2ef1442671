/*
 * Attribute holding an icon path, a forced size that defaults to zero, and an optional custom
 * loader type.
 */
using System;

namespace MeldeTia.Settings
{
    [Transient]
    public class IconEnumAttribute: Attribute
    {
        public string Path;
        public int ForcedSize;
        public Type CustomLoaderType;
        public IconEnumAttribute(string path = null, int forcedSize = 0)
        { Path = path; ForcedSize = forcedSize;}
    }
}
