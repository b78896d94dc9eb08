// PLATFORM-REPLACEMENT (stub): System.Collections.Generic.ReferenceEqualityComparer (.NET 5+), which net48 lacks
// (the copy inside System.Text.Json is internal: CS0122). Used by PsuEspListener's owner set.
// Global namespace, so it is found before the inaccessible one. Same behaviour as on .NET: identity, not Equals.
using System.Runtime.CompilerServices;

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    ReferenceEqualityComparer() { }

    public static ReferenceEqualityComparer Instance { get; } = new();

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
}
