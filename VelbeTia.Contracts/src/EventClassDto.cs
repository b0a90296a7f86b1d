/*
 * Positional record carrying a code and name, plus an optional description and entry limit.
 */
namespace VelbeTia.Contracts;

public record EventClassDto(
    string Code,
    string Name,
    string? Description = null,
    int? EntryLimit = null
);
