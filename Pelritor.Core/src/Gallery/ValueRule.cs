using System;
using System.Collections.Generic;

namespace Pelritor.Core.Gallery;

internal abstract record ValueRule
{
    public bool Nullable { get; init; }
}

/// <summary>A value the schema leaves out, with the reason why.</summary>
internal sealed record LeftOutRule(string Why) : ValueRule;

/// <summary>An object whose entries each follow their own nested rule.</summary>
internal sealed record ObjectRule(IReadOnlyDictionary<string, ValueRule> Fields) : ValueRule;

/// <summary>A boolean, optionally pinned to one value.</summary>
internal sealed record BoolRule(bool? Only = null) : ValueRule;

/// <summary>An integer between Min and Max, optionally drawn from an allowed set.</summary>
internal sealed record IntRule(long Min, long Max, IReadOnlyCollection<long>? Allowed = null) : ValueRule;

/// <summary>A number between Min and Max.</summary>
internal sealed record NumberRule(double Min, double Max) : ValueRule;

/// <summary>
/// A string drawn from an enum. <see cref="Names"/> are that enum's member names.
/// </summary>
internal sealed record EnumRule(IReadOnlyList<string> Names) : ValueRule;

/// <summary>
/// A string of at most MaxLength characters, with an optional extra Check.
/// </summary>
internal sealed record StringRule(int MaxLength, Func<string, string>? Check = null) : ValueRule;

/// <summary>A sequence of at most MaxCount items, each validated with the nested rule.</summary>
internal sealed record ListRule(ValueRule Item, int MaxCount) : ValueRule;

/// <summary>
/// A key/value mapping with at most <see cref="MaxCount"/> entries. <see cref="KeyCheck"/> checks each key and
/// <see cref="ValueFor"/> supplies the rule for the value under that key.
/// </summary>
internal sealed record MapRule(int MaxCount, Func<string, string> KeyCheck, Func<string, ValueRule> ValueFor) : ValueRule;
