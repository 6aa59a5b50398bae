using System;

namespace Common.Models
{
    /// <summary>
    /// An attribute holding display text. It has no access modifier, so it is internal and usable
    /// only inside its own assembly.
    /// </summary>
    class EnumDisplayName : Attribute
    {
        public string DisplayName { get; private set; }
        public EnumDisplayName(string displayName)
        {
            DisplayName = displayName;
        }
    }
}
