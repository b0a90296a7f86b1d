namespace VelbeTia.Contracts;

// Class as shown on the public register form — no pricing data
public record PublicEventClassDto(
    string Code,
    string Name,
    string? Description,
    bool IsFull);
