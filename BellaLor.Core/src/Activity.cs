namespace BellaLor.Core;

/// <summary>The type <see cref="ActivityJson"/> serializes.</summary>
public sealed class Activity
{
}
