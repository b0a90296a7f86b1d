using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using VelbeTia.Contracts;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.ViewModels
{
    /// <summary>
    /// One row of the registration-form builder. The extra fields are
    /// `black box` data — configured once here, and forwarded verbatim through
    /// the cloud, the local-file import and the drivers' list. Nothing in the
    /// timing pipeline reads them.
    /// </summary>
    public sealed class RegistrationFieldRow : ViewModelBase
    {
        private string _key = string.Empty;
        private string _label = string.Empty;
        private string _type = "text";
        private bool _required;
        private string _options = string.Empty;

        public string Key { get => _key; set => SetProperty(ref _key, value); }
        /// <summary>What the driver sees next to the field, e.g. "Car information".</summary>
        public string Label { get => _label; set => SetProperty(ref _label, value); }
        /// <summary>The field's input type, e.g. "text" or "select" for a drop-down.</summary>
        public string Type { get => _type; set => SetProperty(ref _type, value); }
        public bool Required { get => _required; set => SetProperty(ref _required, value); }
        /// <summary>A drop-down's choices — a comma-separated list here.</summary>
        public string Options { get => _options; set => SetProperty(ref _options, value); }
        public int Order { get; set; }

        /// <summary>
        /// Drop-down choices are joined with ", " for editing, and SplitOptions trims them back, so
        /// ["Red", "Blue"] round-trips through "Red, Blue".
        /// </summary>
        public static RegistrationFieldRow From(RegistrationFieldDto dto) => new RegistrationFieldRow
        {
            Key = dto.Key,
            Label = dto.Label,
            Type = dto.Type,
            Required = dto.Required,
            Options = dto.Options is { Count: > 0 } ? string.Join(", ", dto.Options) : string.Empty,
            Order = dto.Order,
        };

        /// <summary>
        /// The order argument replaces Order, so the stored numbering always comes from the
        /// caller's count. An empty or whitespace Type is saved as "text".
        /// </summary>
        public RegistrationFieldDto ToDto(int order) => new RegistrationFieldDto(
            Key: Key.Trim(),
            Label: Label.Trim(),
            Type: string.IsNullOrWhiteSpace(Type) ? "text" : Type.Trim(),
            Required: Required,
            Options: SplitOptions(),
            Order: order);

        private List<string>? SplitOptions()
        {
            // Only drop-downs keep options; text typed into Options for any other type is
            // discarded on save.
            if (Type != "select")
            {
                return null;
            }

            // Blank pieces are dropped and the rest trimmed: "A, ,B," gives ["A", "B"]. All-blank
            // input gives null, which Serialize then rejects for a drop-down.
            var split = Options.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return split.Length == 0 ? null : split.ToList();
        }

        /// <summary>
        /// Converts the builder's rows to the JSON the cloud stores. Rows missing
        /// a key or label are dropped, as are repeated keys and drop-downs without
        /// options; the rest are renumbered from 0.
        /// </summary>
        public static string Serialize(IEnumerable<RegistrationFieldRow> rows)
        {
            var dtos = new List<RegistrationFieldDto>();
            var order = 0;
            // Keys compare case-insensitively after trimming, so "Car" and " car " count as the
            // same key.
            var seenKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.Key) || string.IsNullOrWhiteSpace(row.Label))
                {
                    continue;
                }
                // Keep only the first row for each key.
                if (!seenKeys.Add(row.Key.Trim()))
                {
                    continue;
                }
                var dto = row.ToDto(order);
                // A drop-down with no options answers nothing the officials can use.
                if (dto.Type == "select" && dto.Options is not { Count: > 0 })
                {
                    continue;
                }
                dtos.Add(dto);
                // Order advances only for kept rows, so keys a, (blank), b are stored as 0 and 1.
                order++;
            }

            // With no usable rows the result is an empty string, not "[]".
            return dtos.Count == 0
                ? string.Empty
                : JsonSerializer.Serialize(dtos, CloudRegistrationService.JsonOptions);
        }

        /// <summary>
        /// Reads a Racer's ExtrasJson back into ordered question/answer pairs.
        /// A blank or unreadable JSON blob yields nothing rather than throwing, so
        /// the drivers' list and the detail dialog always render.
        /// </summary>
        public static List<(string Key, string Value)> ParseAnswers(string? extrasJson)
        {
            if (string.IsNullOrWhiteSpace(extrasJson))
            {
                return new List<(string Key, string Value)>();
            }

            try
            {
                // Only JsonException is caught. A JSON null deserializes to null and is also
                // treated as no answers. Pairs keep the stored array's order.
                var extras = JsonSerializer.Deserialize<List<RegistrationExtraDto>>(extrasJson, CloudRegistrationService.JsonOptions);
                return extras is null
                    ? new List<(string Key, string Value)>()
                    : extras.Select(e => (e.Key, e.Value)).ToList();
            }
            catch (JsonException)
            {
                return new List<(string Key, string Value)>();
            }
        }
    }
}
