namespace BellaLor.Parser;

using System.IO.Compression;
using System.Security.Cryptography;

/// <summary>Opens driver-pack ZIPs and enumerates their contents.</summary>
public static class ArchiveReader
{
	/// <summary>The reference set applied to field values; empty by default.</summary>
	/// <remarks>Set once at startup, before any parsing; readers parse concurrently.</remarks>
	public static InfReferenceSet Reference {
		get;
		set;
	} = InfReferenceSet.Empty;

	public static ArchiveResult Read(string path)
	{
		return Read(path, false);
	}

	public static ArchiveResult Read(string path, bool verifySignatures)
	{
		// Hash while we size it; drivers run to gigabytes and there is no need to read twice.
		long size;
		string sha256;
		try
		{
			var info = new FileInfo(path);
			size = info.Length;
			using var stream = File.OpenRead(path);
			sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
		}
		catch (IOException e)
		{
			// A file can disappear between the walk and the read; that must not abort the scan.
			return new ArchiveResult { Path = path, Failure = "unreadable", FailureDetail = e.Message };
		}

		var files = new List<(string Name, long Compressed, long Uncompressed)>();
		var machines = new Dictionary<string, ushort>(StringComparer.Ordinal);
		var packages = new List<InfPackage>();
		try
		{
			using var zip = ZipFile.OpenRead(path);
			foreach (var entry in zip.Entries)
			{
				files.Add((entry.FullName, entry.CompressedLength, entry.Length));
				if (PeMachine.ReadFromEntry(entry, 4L * 1024 * 1024) is { } machine)
				{
					machines[entry.FullName] = machine;
				}
			}

			var infs = zip.Entries
				.Where(e => e.FullName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
				.ToList();
			if (infs.Count == 0)
			{
				return new ArchiveResult {
					Path = path, Sha256 = sha256, SizeBytes = size,
					Files = files, FileMachines = machines,
					Failure = "no-inf", FailureDetail = $"{files.Count} entries, none ending .inf",
				};
			}

			var catalogNames = new List<string>();
			var docs = new List<(string File, InfDocument Document)>();
			foreach (var entry in infs)
			{
				using var stream = entry.Open();
				using var buffer = new MemoryStream();
				stream.CopyTo(buffer);
				docs.Add((entry.FullName, InfDocument.Parse(buffer.ToArray())));
			}

			foreach (var (file, document) in docs)
			{
				var siblings = new Dictionary<string, InfDocument>(StringComparer.OrdinalIgnoreCase);
				foreach (var (other, sibling) in docs)
				{
					if (!other.Equals(file, StringComparison.OrdinalIgnoreCase))
					{
						siblings.TryAdd(Path.GetFileName(other), sibling);
					}
				}

				packages.Add(InfPackage.Parse(document, file, siblings, Reference));
				if (verifySignatures)
				{
					catalogNames.AddRange(DeclaredCatalogs(document));
				}
			}

			var completeness = ComputeCompleteness(
				packages,
				FileNamesIn(files));

			if (verifySignatures)
			{
				var relevant = new HashSet<string>(packages.SelectMany(p => p.CopiedFileNames), StringComparer.OrdinalIgnoreCase);
				foreach (var entry in infs)
				{
					relevant.Add(Path.GetFileName(entry.FullName));
				}
				var scan = VerifySignatures(zip, catalogNames, relevant);
				return new ArchiveResult {
					Path = path, Sha256 = sha256, SizeBytes = size,
					Files = files, FileMachines = machines,
					Packages = packages, Completeness = completeness,
					Signatures = scan.Signatures, CatalogSigner = scan.Signer,
					CatalogNotAfter = scan.NotAfter, CatalogTrust = scan.Trust,
					CatalogOsAttributes = scan.OsAttributes, CatalogCount = scan.CatalogCount,
					CatalogMemberNames = scan.Names, CatalogNamesKnown = scan.NamesKnown,
				};
			}

			return new ArchiveResult {
				Path = path, Sha256 = sha256, SizeBytes = size,
				Files = files, FileMachines = machines,
				Packages = packages, Completeness = completeness,
			};
		}
		catch (InvalidDataException e)
		{
			return new ArchiveResult { Path = path, Sha256 = sha256, SizeBytes = size, Failure = "not-a-zip", FailureDetail = e.Message };
		}
		catch (Exception e)
		{
			return new ArchiveResult { Path = path, Sha256 = sha256, SizeBytes = size, Files = files, FileMachines = machines, Failure = "parse-error", FailureDetail = e.Message };
		}
	}

	/// <summary>The distinct bare names an archive contains.</summary>
	static HashSet<string> FileNamesIn(List<(string Name, long Compressed, long Uncompressed)> files)
	{
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var entry in files)
		{
			var name = Path.GetFileName(entry.Name);
			if (name.Length > 0)
			{
				names.Add(name);
			}
		}

		return names;
	}

	/// <summary>
	/// Says, per hardware ID and architecture, whether its descriptor's files are all here.
	/// </summary>
	/// <remarks>
	/// Removing a copied file is the cheapest controlled breakage
	/// (`docs/fixtures/README.md`): the descriptor stops parsing and nothing downstream is
	/// harmed, so the absence is a statement about the pack and not about our handling.
	/// </remarks>
	static List<HwidCompleteness> ComputeCompleteness(
		List<InfPackage> packages,
		HashSet<string> present)
	{
		var result = new List<HwidCompleteness>();
		foreach (var package in packages)
		{
			foreach (var hardware in package.HardwareIds)
			{
				var key = (hardware.InstallSection, hardware.Architecture, hardware.MinOsBuild);
				if (!package.Requirements.TryGetValue(key, out var section) || section.Files.Count == 0)
				{
					// No such install section, or no arch section that picked it, or it named no
					// buildable file at all. The ID has no files in the table.
					result.Add(new HwidCompleteness(package.InfName, hardware.Hwid, hardware.Kind, hardware.Architecture, hardware.MinOsBuild, Completeness.Unknown, []));
					continue;
				}

				var missing = section.Files.Where(f => !IsPresent(f, present)).ToList();

				// A file the pack carries under its compressed form is present: presence is
				// of the copy the driver will actually read, not of its spelling.
				result.Add(new HwidCompleteness(package.InfName, hardware.Hwid, hardware.Kind, hardware.Architecture, hardware.MinOsBuild,
					section.IsComplete
						? (missing.Count != 0 ? Completeness.BrokenDescriptor : Completeness.Buildable)
						: Completeness.Unknown, missing));
			}
		}

		return result;
	}

	/// <summary>
	/// Whether a required file name is carried by the archive, in raw or compressed form.
	/// </summary>
	/// <remarks>
	/// Both the MSZIP <c>.cab</c> form and the LZX <c>.ex_</c> / <c>.dl_</c> form replace the
	/// name's last character with <c>_</c>, so one replaced-end test covers both; the file is
	/// restored by expanding it (`docs/fixtures/README.md`).
	/// </remarks>
	static bool IsPresent(
		string required,
		HashSet<string> present)
	{
		if (present.Contains(required))
		{
			return true;
		}

		var dot = required.LastIndexOf('.');
		// A name that starts or ends with its dot has no compressed form.
		return dot > 0 && required.Length - dot >= 2 && present.Contains(required[..^1] + "_");
	}

	static IEnumerable<string> DeclaredCatalogs(InfDocument doc)
	{
		return doc.DeclaredCatalogs().Select(d => d.Path);
	}

	public static IReadOnlySet<string> FileNamesInArchive(ArchiveResult archive)
	{
		return archive.Files.Select(f => Path.GetFileName(f.Path)).Where(n => n.Length > 0)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Looks the file's Windows subject hashes up in the member lists of the usable catalogs.
	/// </summary>
	static FileSignature? VerifyAgainst(
		string fileName,
		byte[] bytes,
		string method,
		ref List<DriverCatalog> usable)
	{
		foreach (var hash in WindowsSubjectHash.Compute(bytes))
		{
			if (usable.Any(c => c.MemberHashes.Contains(hash)))
			{
				return new FileSignature(fileName, SignatureStatus.SignedAuthenticode, hash, method);
			}
		}

		return null;
	}

	static SignatureScan VerifySignatures(ZipArchive zip, List<string> catalogNames, IReadOnlySet<string> relevant)
	{
		var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
		foreach (var entry in zip.Entries)
		{
			var name = Path.GetFileName(entry.FullName);
			if (name.Length > 0)
			{
				entries.TryAdd(name, entry);
			}
		}

		var cats = new List<DriverCatalog>();
		var missing = new List<string>();
		string signer = "";
		string trust = "";
		DateTimeOffset? notAfter = null;
		foreach (var declared in catalogNames.Distinct(StringComparer.OrdinalIgnoreCase))
		{
			if (!entries.TryGetValue(Path.GetFileName(declared), out var entry))
			{
				missing.Add(declared);
				continue;
			}

			var bytes = ReadEntry(entry);
			var catalog = DriverCatalog.Parse(bytes);
			if (OperatingSystem.IsWindows() && catalog.Failure == null)
			{
				// `Authenticode` over the whole `.cat` is WinVerifyTrust, fed loose bytes — no temp files.
				catalog.TrustResult = WindowsTrust.VerifyBytes(bytes);
			}

			cats.Add(catalog);
			if (signer.Length == 0 && catalog.SignerSubject.Length > 0)
			{
				signer = catalog.SignerSubject;
				notAfter = catalog.SignerNotAfter;
				trust = WindowsTrust.Describe(catalog.TrustResult);
			}
		}

		var results = new List<FileSignature>();
		if (catalogNames.Count == 0)
		{
			results.Add(new FileSignature("", SignatureStatus.NoCatalogDeclared, "", ""));
			return SignatureScan.Nameless(results, signer, notAfter, trust);
		}

		foreach (var declared in missing)
		{
			results.Add(new FileSignature(declared, SignatureStatus.CatalogMissing, "", ""));
		}

		// An invalid catalog is no catalog: it proves nothing, and saying an `.inf` is signed by one
		// misinforms. Its status is still reported under its own entry, so nothing is lost.
		var usable = cats.Where(IsUsable).ToList();
		foreach (var catalog in cats.Except(usable))
		{
			results.Add(new FileSignature(catalog.Failure ?? WindowsTrust.Describe(catalog.TrustResult), SignatureStatus.CatalogInvalid, "", ""));
		}

		// Aggregated across every catalog that verified: a pack signed by more than one is
		// covered by all of them, and a consumer picking "the first catalog" would depend on
		// the order `Entries` enumerates in — an order the archive controls.
		var osAttributes = new HashSet<DriverCatalog.CatalogOs>();
		foreach (var catalog in usable)
		{
			osAttributes.UnionWith(catalog.OsAttributes);
		}

		if (usable.Count == 0)
		{
			return SignatureScan.Nameless(results, signer, notAfter, trust, osAttributes);
		}

		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var namesKnown = false;
		foreach (var catalog in usable)
		{
			namesKnown |= catalog.NamesKnown;
			foreach (var member in catalog.MemberNames)
			{
				names.Add(member);
			}
		}

		foreach (var entry in zip.Entries)
		{
			var name = Path.GetFileName(entry.FullName);
			if (name.Length == 0 || name.EndsWith(".cat", StringComparison.OrdinalIgnoreCase) || !relevant.Contains(name))
			{
				continue;
			}

			var content = ReadEntry(entry);
			// A compressed copy is ruled on as its logical file, under the catalog's compressed
			// member name: the name a pack ships is not what the descriptors call it (`CatalogHash.cs`).
			var signature = usable.Select(c => c.Check(name, content)).OrderBy(s => s.Status).First();
			if (signature.Status != SignatureStatus.SignedAuthenticode)
			{
				var expanded = MsCompression.TryExpand(content);
				if (expanded is not null)
				{
					var viaExpanded = usable.Select(c => c.Check(name, expanded)).OrderBy(s => s.Status).First();
					signature = viaExpanded.Status == SignatureStatus.SignedAuthenticode
						? viaExpanded with { Method = $"expanded+{viaExpanded.Method}" }
						: VerifyAgainst(name, expanded, "expanded+windows", ref usable) ?? signature;
				}
				else
				{
					// Not compressed: the file's own subject hash is looked up in the catalogs.
					signature = VerifyAgainst(name, content, "windows", ref usable) ?? signature;
				}
			}

			results.Add(signature);
		}

		return new SignatureScan(results, signer, notAfter, trust, names, namesKnown, osAttributes, usable.Count);
	}

	/// <summary>Whether a catalog's chain held and its listing was readable.</summary>
	static bool IsUsable(DriverCatalog catalog)
	{
		// `-2146762495` CERT_E_UNTRUSTEDROOT: signature and hash both fine, only the chain.
		// `-2146762487` CERT_E_CHAINING: a SELF-signed catalog's chain cannot complete.
		// `-1` is a non-Authenticode signer — the NativeAOT path — distinct from every code.
		return catalog.Failure == null
			&& (catalog.TrustResult is 0 or -2146762495 or -2146762487 or -1);
	}

	static byte[] ReadEntry(ZipArchiveEntry entry)
	{
		using var stream = entry.Open();
		using var buffer = new MemoryStream();
		stream.CopyTo(buffer);
		return buffer.ToArray();
	}

	private sealed record SignatureScan(List<FileSignature> Signatures, string Signer, DateTimeOffset? NotAfter, string Trust, IReadOnlySet<string> Names, bool NamesKnown, IReadOnlySet<DriverCatalog.CatalogOs> OsAttributes, int CatalogCount)
	{
		public static SignatureScan Nameless(List<FileSignature> signatures, string signer, DateTimeOffset? notAfter, string trust, IReadOnlySet<DriverCatalog.CatalogOs>? osAttributes = null, int catalogCount = 0)
		{
			return new SignatureScan(signatures, signer, notAfter, trust, new HashSet<string>(StringComparer.OrdinalIgnoreCase), false, osAttributes ?? new HashSet<DriverCatalog.CatalogOs>(), catalogCount);
		}
	}
}
