// Stand-in for Unreal.Core, part of the FortniteReplayReader library that no registry serves here:
// only the attributes, enums and interface that the project's export types use.
namespace Unreal.Core.Models
{
    /// <summary>An export type that the reader creates for a replicated group.</summary>
    public interface INetFieldExportGroup { }
}

namespace Unreal.Core.Models.Enums
{
    public enum ParseMode { Minimal }

    public enum RepLayoutCmdType { PropertyBool, PropertyInt, PropertyUInt32, PropertyString }
}

namespace Unreal.Core.Attributes
{
    using Unreal.Core.Models.Enums;

    /// <summary>Names the replicated group, by its path, that a type is created for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetFieldExportGroupAttribute : Attribute
    {
        public NetFieldExportGroupAttribute(string path, ParseMode mode) => Path = path;
        public string Path { get; }
    }

    /// <summary>Names the replicated property that a property is read from.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NetFieldExportAttribute : Attribute
    {
        public NetFieldExportAttribute(string name, RepLayoutCmdType type) => Name = name;
        public string Name { get; }
    }
}
