/*
 * Holds the JSON settings that client and server share, so both ends read and write the same
 * format. Nulls are omitted and enums travel as names. $type names are written only where the
 * runtime type differs from the declared one, and they are resolved only through
 * MessageTypeBinder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace namedpipe;

internal static class Settings
{
    public static JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.Indented,
        TypeNameHandling = TypeNameHandling.Auto,
        SerializationBinder = new MessageTypeBinder(),
        Converters = new List<JsonConverter>
            {
                new Newtonsoft.Json.Converters.StringEnumConverter()
            }
    };

    // Resolves type names only for the program's own message types (those in the assembly
    // declaring NamedPipeRequest or in assemblies referencing it), and for arrays and generic
    // types built from them.
    private sealed class MessageTypeBinder : DefaultSerializationBinder
    {
        static readonly Assembly MessageAssembly = typeof(NamedPipeRequest).Assembly;

        /// <summary>
        /// Called when reading a $type; a type that the default binder resolves but that is not
        /// allowed aborts deserialization with JsonSerializationException.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = base.BindToType(assemblyName, typeName);
            if (!IsMessageType(type))
            {
                throw new JsonSerializationException($"Type '{typeName}' is not permitted in pipe messages.");
            }
            return type;
        }

        /// <summary>
        /// Example: List&lt;string&gt; comes from the core library, so it passes only through the
        /// generic check, where string is allowed; Dictionary&lt;string, Stream&gt; fails because
        /// Stream matches no rule.
        /// </summary>
        static bool IsMessageType(Type type)
        {
            if (type.IsArray)
            {
                return IsMessageType(type.GetElementType());
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid))
            {
                return true;
            }
            if (IsMessageAssembly(type.Assembly))
            {
                return true;
            }
            return type.IsGenericType && type.GetGenericArguments().All(IsMessageType);
        }

        /// <summary>
        /// Allowing referencing assemblies lets request subclasses declared in assemblies built on
        /// this one pass as well.
        /// </summary>
        static bool IsMessageAssembly(Assembly assembly)
        {
            if (assembly == MessageAssembly)
            {
                return true;
            }
            var messageAssemblyName = MessageAssembly.GetName().Name;
            return assembly.GetReferencedAssemblies().Any(n => n.Name == messageAssemblyName);
        }
    }
}
