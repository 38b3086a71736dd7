/*
 * Identifies a resource by a type and an id, with equality on both. A null id is stored as an
 * empty string, so the server key is the Server type with an empty id. Format writes the type
 * name, a colon and the id, for example "Team:5". Parse reads the type name case-insensitively
 * from the first part that SplitLast returns, and takes the id from the second.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Security
{
    public enum ResourceType
    {
        Server = 0,
        Team = 1,
    }

    public class ResourceKey : IEquatable<ResourceKey>
    {
        public static readonly ResourceKey Server = new ResourceKey(ResourceType.Server, "");

        public ResourceKey(ResourceType type, string id)
        {
            Type = type;
            Id = id ?? "";
        }

        public ResourceType Type { get; }
        public string Id { get; }

        public string Format() => $"{Type}:{Id}";

        public static ResourceKey Parse(string value)
        {
            var tuple = value.SplitLast(":");
            return new ResourceKey(Enum.Parse<ResourceType>(tuple.Item1, true), tuple.Item2);
        }

        public bool Equals(ResourceKey other) => other != null && Type == other.Type && Id == other.Id;

        public override bool Equals(object obj) => Equals(obj as ResourceKey);

        public override int GetHashCode() => HashCode.Combine(Type, Id);

        public override string ToString() => Format();
    }
}
