using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace WelriLix.Data.Api;

/// <summary>
/// Shared JSON options for the API surface. Every navigation collection of an entity is
/// excluded from the JSON, and reference cycles are ignored.
/// </summary>
public static class ApiJson
{
    /// <summary>
    /// The entity namespace. Only object contracts of types in this namespace have their
    /// collection members removed.
    /// </summary>
    private const string EntityNamespace = "WelriLix.Data";

    public static readonly JsonSerializerOptions Options = Build();

    private static JsonSerializerOptions Build()
    {
        var resolver = new DefaultJsonTypeInfoResolver();

        resolver.Modifiers.Add(DropNavigationCollections);

        return new JsonSerializerOptions
        {
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            TypeInfoResolver = resolver,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

    /// <summary>
    /// Removes from an entity's contract every member whose type is an enumerable other than
    /// string.
    /// </summary>
    private static void DropNavigationCollections(JsonTypeInfo info)
    {
        // Only object contracts are affected. The namespace must match exactly, so types in
        // sub-namespaces such as WelriLix.Data.Api keep every member.
        if (info.Kind != JsonTypeInfoKind.Object)
            return;

        // String is enumerable too, but it is a scalar value and is kept.
        if (info.Type.Namespace != EntityNamespace)
            return;

        // Walk backwards so that RemoveAt only shifts members that have already been checked.
        for (int i = info.Properties.Count - 1; i >= 0; i--)
        {
            Type type = info.Properties[i].PropertyType;

            // Arrays, including byte[], and dictionaries implement IEnumerable as well, so those
            // members are dropped too.
            if (type != typeof(string) &&
                typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            {
                info.Properties.RemoveAt(i);
            }
        }
    }
}
