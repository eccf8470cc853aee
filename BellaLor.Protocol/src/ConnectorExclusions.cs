using System.Collections.Frozen;
using System.Reflection;

namespace BellaLor.Protocol;

/// <summary>
/// The list of connectors a live driver must not update, loaded from
/// ExcludedConnectors.txt. Edit that file to change the list without
/// rebuilding the application. A line of &lt;empty&gt; is an empty connector
/// and &lt;guid&gt; matches any GUID-shaped name. Text after '#' is ignored.
/// </summary>
public static class ConnectorExclusions
{
	private const string EmptyToken = "<empty>";
	private const string GuidToken = "<guid>";

	/// <summary>
	/// Loaded once on first use. Lazy caches a load exception, so a missing resource fails every
	/// later call too.
	/// </summary>
	private static readonly Lazy<Policy> Loaded = new(Load);

	private sealed record Policy(FrozenSet<string> Names, bool ExcludeEmpty, bool ExcludeGuid);

	public static IReadOnlyCollection<string> Names => Loaded.Value.Names;

	/// <summary>True when an empty connector is excluded.</summary>
	public static bool ExcludesEmpty => Loaded.Value.ExcludeEmpty;

	/// <summary>True when any GUID-shaped connector name is excluded.</summary>
	public static bool ExcludesGuidShaped => Loaded.Value.ExcludeGuid;

	/// <summary>
	/// True when the device on this connector must not be updated.
	/// </summary>
	public static bool IsExcluded(string connection)
	{
		var policy = Loaded.Value;
		var name = Normalize(connection);

		// Checked first because the name set never holds an empty entry; Load skips blank lines.
		if (name.Length == 0)
			return policy.ExcludeEmpty;

		if (policy.ExcludeGuid && DeviceFilter.IsConnectionAGuid(name))
			return true;

		return policy.Names.Contains(name);
	}

	/// <summary>
	/// Applied to file lines and lookups alike so they compare equal, e.g. " PCI\ " becomes "PCI".
	/// </summary>
	private static string Normalize(string value) =>
		value.Trim().TrimEnd('\\').Trim();

	private static Policy Load()
	{
		var assembly = Assembly.GetExecutingAssembly();

		// Matched by suffix because manifest names carry a namespace prefix. The first match wins.
		var resource = assembly.GetManifestResourceNames()
			.FirstOrDefault(n => n.EndsWith("ExcludedConnectors.txt", StringComparison.OrdinalIgnoreCase))
			?? throw new InvalidOperationException(
				"ExcludedConnectors.txt is not embedded in BellaLor.Protocol. It must be an " +
				"<EmbeddedResource> in the csproj - without it every connector would be treated as " +
				"allowed, which fails open.");

		using var stream = assembly.GetManifestResourceStream(resource)!;
		using var reader = new StreamReader(stream);

		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var excludeEmpty = false;
		var excludeGuid = false;

		while (reader.ReadLine() is { } line)
		{
			// The '#' is cut before Normalize, so "<empty> # note" still counts. A name containing
			// '#' cannot be listed.
			var comment = line.IndexOf('#');
			if (comment >= 0)
				line = line[..comment];

			var token = Normalize(line);
			if (token.Length == 0)
				continue;

			if (token.Equals(EmptyToken, StringComparison.OrdinalIgnoreCase))
				excludeEmpty = true;
			else if (token.Equals(GuidToken, StringComparison.OrdinalIgnoreCase))
				excludeGuid = true;
			else
				names.Add(token);
		}

		return new Policy(names.ToFrozenSet(StringComparer.OrdinalIgnoreCase), excludeEmpty, excludeGuid);
	}
}
