namespace VelbeTia.Contracts;

/// <summary>
/// The ONE formatting rule for measurements, shared by the client and the website so the two
/// can't drift apart. Every value renders from its own Text when present, else is formatted to
/// its precision.
/// </summary>
public static class DisplayFormat
{
    public static string Value(MeasurementDto m, FieldDescriptorDto? field)
    {
        if (!string.IsNullOrWhiteSpace(m.Text)) return m.Text!;
        if (m.Value is not { } v) return "—";
        // The measurement's precision wins over the field's, then 3 is used. E.g. 12.3456 at field
        // precision 2 gives 12.35 (current-culture separator).
        var precision = m.Precision ?? field?.Precision ?? 3;
        return v.ToString("F" + precision);
    }

    public static string Primary(decimal? value, DisciplineDescriptorDto? d)
        => value is { } v ? v.ToString("F" + (d?.PrimaryPrecision ?? 3)) : "—";

    public static string Label(MeasurementDto m, FieldDescriptorDto? field)
        => m.Label ?? field?.Label ?? Titleize(m.Key);

    /// <summary>
    /// Descriptor fields in order, then any present-but-undescribed keys appended (titleized,
    /// ordered last) so a new wire key degrades to a labelled column instead of vanishing.
    /// </summary>
    public static List<FieldDescriptorDto> Columns(DisciplineDescriptorDto? descriptor,
                                                   IEnumerable<string> presentKeys)
    {
        var fields = (descriptor?.Fields ?? System.Array.Empty<FieldDescriptorDto>())
            .OrderBy(f => f.Order).ToList();
        var known = fields.Select(f => f.Key).ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        // Removing duplicates without regard to case means "Speed" and "speed" yield one column.
        // Sorting keeps the extra columns stable whatever order the keys arrive in.
        foreach (var key in presentKeys.Where(k => !known.Contains(k))
                                       .Distinct(System.StringComparer.OrdinalIgnoreCase)
                                       .OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase))
            fields.Add(new FieldDescriptorDto(key, Titleize(key), Order: int.MaxValue));

        return fields;
    }

    public static string Titleize(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return key;
        var s = key.Replace('-', ' ').Replace('_', ' ').Trim();
        // Indexing s[0] cannot fail, because a blank key has already returned above, so the
        // trimmed string is non-empty. Only the first letter changes, e.g. "lap_time" becomes "Lap
        // time".
        return char.ToUpperInvariant(s[0]) + s[1..];
    }
}
