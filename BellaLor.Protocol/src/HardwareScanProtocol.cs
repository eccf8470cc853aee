namespace BellaLor.Protocol;

/// <summary>
/// One WMI class captured beside the hardware scan: the class name and its observed instances.
/// </summary>
/// <param name="ClassName">WMI class name, e.g. <c>Win32_Printer</c>.</param>
/// <param name="Entries">Property-name/value pairs for each instance.</param>
public sealed record WmiClass(string ClassName, IReadOnlyList<WmiEntry> Entries);

/// <summary>One WMI instance: its property name/value pairs.</summary>
/// <param name="Values">Ordered property name/value pairs for this instance.</param>
public sealed record WmiEntry(IReadOnlyList<(string Name, string Value)> Values);
