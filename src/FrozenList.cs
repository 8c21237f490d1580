using System.Collections.ObjectModel;

namespace TelriRex.Integration.AspNetCore;

/// <summary>A read-only copy of a list.</summary>
internal sealed class FrozenList<T>(IEnumerable<T> items) : ReadOnlyCollection<T>([.. items]);
