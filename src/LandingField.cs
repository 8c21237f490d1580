using System;
using System.Collections.Generic;
using TelriRex.Integration.Contracts;

namespace TelriRex.Integration.AspNetCore;

/// <summary>
/// A fluent builder for declaring one <see cref="AppField"/>.
/// </summary>
public sealed class LandingField
{
    private readonly string _key;
    private readonly string _label;
    private readonly string _type;
    private readonly IReadOnlyList<AppFieldOption>? _options;
    private bool _required;
    private string? _pattern;
    private int? _minLength;
    private int? _maxLength;

    /// <summary>
    /// Type is set only by the factories, so it is always "text" or "select"; only Select supplies
    /// options.
    /// </summary>
    private LandingField(string key, string label, string type, IReadOnlyList<AppFieldOption>? options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        _key = key;
        _label = label;
        _type = type;
        _options = options;
    }

    /// <summary>Starts a free-text field.</summary>
    /// <param name="key">The key the field is known by.</param>
    /// <param name="label">The portal's presentation label, nothing more.</param>
    public static LandingField Text(string key, string label) => new(key, label, "text", null);

    /// <summary>Starts a fixed-choice field.</summary>
    /// <param name="key">The key the field is known by.</param>
    /// <param name="label">The portal's presentation label, nothing more.</param>
    /// <param name="options">The values the portal offers; the host keeps each one's meaning.</param>
    public static LandingField Select(string key, string label, IReadOnlyList<AppFieldOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return new LandingField(key, label, "select", options);
    }

    /// <summary>Marks the field as one that may not be left empty.</summary>
    public LandingField Required()
    {
        _required = true;
        return this;
    }

    /// <summary>A regular expression the value must match.</summary>
    public LandingField Pattern(string pattern)
    {
        // A blank pattern is refused rather than stored as "no pattern"; leave Pattern uncalled
        // for none.
        ArgumentException.ThrowIfNullOrWhiteSpace(pattern);
        _pattern = pattern;
        return this;
    }

    /// <summary>The inclusive character bounds applied to the value.</summary>
    public LandingField Length(int minLength, int maxLength)
    {
        // Both bounds are inclusive and must satisfy 0 <= min <= max, e.g. Length(2, 2) demands
        // exactly two characters.
        ArgumentOutOfRangeException.ThrowIfLessThan(minLength, 0);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, minLength);
        _minLength = minLength;
        _maxLength = maxLength;
        return this;
    }

    /// <summary>Finishes the declaration.</summary>
    /// <returns>The contracted description, ready to be returned from <see cref="ILandingDirectory.FieldsAsync"/>.</returns>
    public AppField Build() => new(_key, _label, _type, _required, _pattern, _minLength, _maxLength, _options);

    /// <summary>
    /// Lets a declared field be returned wherever an <see cref="AppField"/> is expected.
    /// </summary>
    /// <param name="field">The field declaration.</param>
    public static implicit operator AppField(LandingField field)
    {
        // A null builder throws here instead of converting to a null AppField.
        ArgumentNullException.ThrowIfNull(field);
        return field.Build();
    }
}
