namespace BellaLor.Protocol;

/// <summary>
/// Decides whether a device may be submitted to the update server, and how
/// the decision is encoded in the submission payload.
/// </summary>
public static class DeviceFilter
{
	/// <summary>
	/// If set, devices with no vendor id are excluded from an update
	/// check. Off by default.
	/// </summary>
	public static bool RequireVendorId { get; set; } = false;

	/// <summary>
	/// Submission type of a device as written to the payload.
	/// N=normal, U=unknown, B=both, '-' for anything else.
	/// </summary>
	public static char ToPayloadValue(SubmissionType type) => type switch
	{
		SubmissionType.Normal => 'N',
		SubmissionType.Unknown => 'U',
		SubmissionType.Both => 'B',
		_ => '-'
	};

	/// <summary>
	/// True if the device should be omitted, as a non-device.
	/// </summary>
	public static bool IsIgnoredDevice(ScannedDevice device)
	{
		if (Eq(device.Connection, "STORAGE") && (Eq(device.ClassDev, "VOLUMESNAPSHOT") || Eq(device.ClassDev, "VOLUME")))
			return true;

		if (Eq(device.DevType, "VOLMGR"))
			return true;

		return false;
	}

	/// <summary>
	/// True if the device will be looked up for updates.
	///
	/// Also extracts the vendor/device/revision identifiers as a side
	/// effect.
	/// </summary>
	public static bool WillBeCheckedForUpdates(ScannedDevice device)
	{
		void Assign(ScannedDevice d, VendorAndId i) { d.Vid = i.Vendor; d.Pid = i.Id; d.Rev = i.Revision; }

		bool isCheckedForUpdates = true;

		if (!device.InUseNow)
			isCheckedForUpdates = false;

		if (device.InfPath.Length == 0)
			isCheckedForUpdates = false;

		if (device.IsPhantom)
			isCheckedForUpdates = false;

		if (device.IsDuplicate)
			isCheckedForUpdates = false;

		device.Vid = "";
		device.Pid = "";
		device.Rev = "";
		VendorAndId ids;
		if (VendorId.TryExtract(
				VendorId.NormalizeVidPid(device.HardwareIds.Count > 0 ? device.HardwareIds[0] : ""), acceptDevType: false, out ids))
		{
			Assign(device, ids);
		}
		else if (VendorId.TryExtract(VendorId.NormalizeVidPid(device.DevType), acceptDevType: true, out ids))
		{
			Assign(device, ids);
		}
		else if (RequireVendorId)
		{
			isCheckedForUpdates = false;
		}

		if (ids.Vendor == "0000" && ids.Id == "0000")
		{
			device.Vid = "";
			device.Pid = "";
			device.Rev = "";
			if (RequireVendorId)
				isCheckedForUpdates = false;
		}

		return isCheckedForUpdates;
	}

	/// <summary>
	/// True if a device will be sent to be looked up as an unknown device.
	/// </summary>
	public static bool WillBeCheckedAsUnknown(ScannedDevice device)
	{
		if (device.IsStandardDriver) return false;     //inbox driver — not an unknown
		if (!device.IsUnknown) return false;           //not reported as unknown
		if (device.IsPhantom) return false;            //phantom IDs have no real device behind them
		if (device.HardwareIds.Count == 0) return false;

		if (IsConnectionAGuid(device.Connection)) return false;
		if (device.InfPath.Length != 0) return false;

		//no vendor or device id — nothing to submit
		return device.Vid.Length != 0 || device.Pid.Length != 0;
	}

	public static bool IsConnectionAGuid(string connection)
	{
		string value = connection.Trim();

		//a brace-wrapped GUID is accepted without its braces
		if (value.StartsWith('{') && value.EndsWith('}'))
		{
			value = value[1..^1];
		}

		return Guid.TryParse(value, out _);
	}


	/// <summary>
	/// Submission type of a device: will be checked for updated AND will be checked as unknown.=B. Otherwise it reduces to whichever of the two applies.
	/// </summary>
	public static SubmissionType Classify(ScannedDevice device)
	{
		bool isCheckedForUpdates = WillBeCheckedForUpdates(device);
		bool isCheckedAsUnknown = WillBeCheckedAsUnknown(device);

		if (isCheckedForUpdates)
			return isCheckedAsUnknown ? SubmissionType.Both : SubmissionType.Normal;

		return isCheckedAsUnknown ? SubmissionType.Unknown : SubmissionType.NotLoaded;
	}

	/// <summary>
	/// The single exclusion decision, every reason recorded not just the
	/// first one found.
	/// </summary>
	public static ExclusionReason Evaluate(ScannedDevice device)
	{
		var reason = ExclusionReason.None;

		if (device.CompatibleIds.Count == 0 && device.HardwareIds.Count == 0)
			reason |= ExclusionReason.NoHardwareOrCompatibleIds;

		if (device.IsPhantom)
			reason |= ExclusionReason.Phantom;

		if (device.IsDuplicate)
			reason |= ExclusionReason.Duplicate;

		if (device.IsHidden)
			reason |= ExclusionReason.Hidden;

		if (IsIgnoredDevice(device))
			reason |= ExclusionReason.Ignored;

		if (ConnectorExclusions.IsExcluded(device.Connection))
			reason |= ExclusionReason.ExcludedConnector;

		if (device.InfPath.Length == 0 && !device.IsUnknown)
			reason |= ExclusionReason.NoInfAndNotUnknown;

		var classification = Classify(device);

		//Written back to the device so every reader sees the same value.
		device.SubmissionType = ToPayloadValue(classification).ToString();

		if (classification == SubmissionType.NotLoaded)
			reason |= ExclusionReason.NotSubmittable;

		//Synthesised entries are never excluded.
		if (device.Hmd5.StartsWith("#@#-", StringComparison.Ordinal))
			return ExclusionReason.None;

		return reason;
	}

	/// <summary>
	/// Flags each device whose instance id, matching id, description and INF
	/// repeat those of an earlier device.
	/// </summary>
	public static void MarkDuplicates(IReadOnlyList<ScannedDevice> devices)
	{
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var device in devices)
		{
			string instanceId = device.InstanceId.Length > 0 ? device.InstanceId : device.Hmd5;
			if (instanceId.Length == 0)
				continue;

			string key = $"{instanceId}|{device.MatchingDeviceId}|{device.Description}|{device.InfPath}";
			device.IsDuplicate = !seen.Add(key);
		}
	}

	/// <summary>
	/// Splits into submittable and excluded in one pass so both counts and
	/// both lists always sum to <paramref name="devices"/>.
	/// </summary>
	public static (List<ScannedDevice> Submittable, List<(ScannedDevice Device, ExclusionReason Reason)> Excluded)
		Partition(IReadOnlyList<ScannedDevice> devices)
	{
		MarkDuplicates(devices);

		var submittable = new List<ScannedDevice>();
		var excluded = new List<(ScannedDevice, ExclusionReason)>();

		foreach (var device in devices)
		{
			var reason = Evaluate(device);
			if (reason == ExclusionReason.None)
				submittable.Add(device);
			else
				excluded.Add((device, reason));
		}

		return (submittable, excluded);
	}

	private static bool Eq(string a, string b) =>
		string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
