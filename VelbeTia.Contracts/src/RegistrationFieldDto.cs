/*
 * Record for one keyed, labelled field; by default its type is "text", it is not required, its
 * order is 0 and its MaxLength is 200.
 */
using System.Collections.Generic;

namespace VelbeTia.Contracts;

public record RegistrationFieldDto(
    string Key,
    string Label,
    string Type = "text",
    bool Required = false,
    IReadOnlyList<string>? Options = null,
    int Order = 0,
    string? Placeholder = null,
    int MaxLength = 200
);
