using System;

namespace ELBELIA.Common
{
    // Marks a property that a command line switch "/Name" or "/Name:value" sets.
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineSwitchAttribute : Attribute
    {
        // The description is the switch's help text; nothing reads it yet.
        public CommandLineSwitchAttribute(string name, string description)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
