using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines
{
    /// <summary>
    /// Maps timeline types to schemas.
    /// </summary>
    public static class LegacyTimelineTypeSchemaMap
    {
        /// <summary>
        /// Timeline type to schema map.
        /// </summary>
        private static readonly Dictionary<string, ChangeLogSchema> _schemaByTimelineType = new()
        {
            { "ManicTime/Applications", ChangeLogSchemas.Application },
            { "ManicTime/ComputerUsage", ChangeLogSchemas.ComputerUsage },
            { "ManicTime/Documents", ChangeLogSchemas.Document },
            { "ManicTime/Tags", ChangeLogSchemas.Tag },
        };

        /// <summary>
        /// Schema name to timeline type map.
        /// </summary>
        private static readonly Dictionary<string, string> _timelineTypeBySchemaName = _schemaByTimelineType.ToDictionary(a => a.Value.Type.Name, a => a.Key);

        /// <summary>
        /// Generic timeline type to schema map.
        /// </summary>
        private static readonly Dictionary<string, ChangeLogSchema> _baseSchemaByGenericTimelineType = new()
        {
            { "ManicTime/Generic/Group", ChangeLogSchemas.Group },
            { "ManicTime/Generic/GroupList", ChangeLogSchemas.GroupList },
        };

        /// <summary>
        /// Schema name to generic timeline type map.
        /// </summary>
        private static readonly Dictionary<string, string> _genericTimelineTypeByBaseSchemaName = _baseSchemaByGenericTimelineType.ToDictionary(a => a.Value.Type.Name, a => a.Key);

        /// <summary>
        /// Gets schema.
        /// </summary>
        public static ChangeLogSchema? GetSchema(string typeName, string? genericTypeName)
        {
            // Timeline type must not be null.
            if (string.IsNullOrEmpty(typeName))
                return null;

            // Get non-generic schema by timeline type.
            var nonGenericSchema = _schemaByTimelineType.GetValueOrDefault(typeName);
            // An unmapped type name is not rejected; it gets a schema inherited from a generic
            // base.
            if (nonGenericSchema == null)
            {
                // Find generic schema by timeline type.
                var genericSchema = (genericTypeName == null) ? ChangeLogSchemas.Group : _baseSchemaByGenericTimelineType.GetValueOrDefault(genericTypeName);
                // A null generic type defaults to the Group base, while an unknown generic type
                // name returns null. For example, "Custom/Foo" with no generic type yields a
                // Group-derived schema at version 1.0.0.0.
                return genericSchema?.CreateInherited(typeName, new Version(1, 0, 0, 0));
            }
            else
            {
                // If generic type is not null, it must match generic type of the found schema.
                if (genericTypeName != null && genericTypeName != nonGenericSchema.Type.BaseType!.Name)
                    return null;

                return nonGenericSchema;
            }
        }

        /// <summary>
        /// Gets timeline type and generic type from schema and base schema names.
        /// </summary>
        public static Tuple<string, string> GetTimelineTypeAndGenericType(string schemaName, string baseSchemaName)
        {
            if (schemaName == null) throw new ArgumentNullException(nameof(schemaName));
            if (baseSchemaName == null) throw new ArgumentNullException(nameof(baseSchemaName));

            // Only the base schema names of Group and GroupList are accepted; any other name
            // throws.
            var genericTimelineType = _genericTimelineTypeByBaseSchemaName.GetValueOrDefault(baseSchemaName);
            if (genericTimelineType == null)
                throw new ArgumentException($"Invalid base schema name ('{baseSchemaName}').");

            var timelineType = _timelineTypeBySchemaName.GetValueOrDefault(schemaName);
            // A schema name with no legacy mapping is returned unchanged as the timeline type.
            return Tuple.Create(timelineType ?? schemaName, genericTimelineType);
        }
    }
}
