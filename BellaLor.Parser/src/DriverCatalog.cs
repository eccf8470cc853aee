using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BellaLor.Parser;

/// <summary>
/// A Windows catalog (*.cat) is a PKCS#7 SignedData whose encapsulated content is a CTL
/// (Certificate Trust List, OID 1.3.6.1.4.1.311.10.1). The CTL lists the catalog members, and
/// each member is identified by a hash -- SHA-1 or SHA-256 of the file.
///
/// Driver files are normally not signed themselves; the catalog membership is the integrity
/// statement. We read it directly and say, per file: Signed or NotInCatalog.
/// </summary>
public sealed partial class DriverCatalog
{
    /// <summary>
    /// Only content of this type is read for members; any other content type makes Parse fail
    /// before any hash is read.
    /// </summary>
    private const string CtlOid = "1.3.6.1.4.1.311.10.1";
    /// <summary>
    /// Only attributes of this type are read for filenames and OS lists; any other attribute type
    /// in a member's attribute set is ignored.
    /// </summary>
    private const string CatNameValueOid = "1.3.6.1.4.1.311.12.2.1";

    /// <summary>The expiry of the catalog's signing certificate, if the catalog carries one.</summary>
    public DateTimeOffset? SignerNotAfter { get; private init; }

    /// <summary>
    /// True only when the CMS signature checked out against the embedded signer; it says nothing
    /// about chain trust, which BuildChain decides.
    /// </summary>
    public bool CmsSignatureVerified { get; private init; }

    /// <summary>Filenames the catalog names. Used for reading; hashes decide what counts as covered.</summary>
    public bool NamesKnown => MemberNames.Count > 0;

    /// <summary>
    /// Null on every successfully parsed catalog, since only the failure paths set it; a failed
    /// parse leaves the member sets empty, so Check reports NotInCatalog for every file.
    /// </summary>
    public string Failure { get; private init; }

    public static DriverCatalog Parse(byte[] catalogBytes)
    {
        SignedCms signedCms;
        try
        {
            signedCms = new SignedCms();
            signedCms.Decode(catalogBytes);
        }
        catch (CryptographicException ex)
        {
            return new DriverCatalog { Failure = $"not a PKCS#7 SignedData: {ex.Message}" };
        }

        if (signedCms.ContentInfo.ContentType.Value != CtlOid)
        {
            return new DriverCatalog
            {
                Failure = $"content type is {signedCms.ContentInfo.ContentType.Value}, not a CTL"
            };
        }

        // The signature check is recorded, not enforced: the member hashes are read either way.
        bool signatureVerified = false;
        try
        {
            // With verifySignatureOnly the certificate itself is not validated, so an expired or
            // untrusted signer still counts as verified here.
            signedCms.CheckSignature(verifySignatureOnly: true);
            signatureVerified = true;
        }
        catch (CryptographicException)
        {
        }

        // Only the first signer is described; the subject stays empty and SignerNotAfter null when
        // there is no signer or it carries no certificate.
        SignerInfo signer = signedCms.SignerInfos.Count > 0 ? signedCms.SignerInfos[0] : null;
        string subject = signer?.Certificate is { } cert ? cert.Subject : "";
        // NotAfter is local time; converting to UTC first gives the offset a value of zero.
        DateTimeOffset? notAfter = signer?.Certificate is { } c ? new DateTimeOffset(c.NotAfter.ToUniversalTime()) : null;

        // Names compare case-insensitively, so the same file listed under two casings is kept
        // once.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        HashSet<CatalogOs> os = [];
        HashSet<string> memberHashes;
        try
        {
            memberHashes = ReadMemberHashes(signedCms.ContentInfo.Content, names, os);
        }
        catch (AsnContentException ex)
        {
            // An AsnContentException reaching here comes from the outer CTL sequence; errors
            // inside a candidate member list are absorbed by TryReadTrustedSubjects.
            return new DriverCatalog { Failure = $"malformed CTL: {ex.Message}" };
        }

        return new DriverCatalog
        {
            SignerSubject = subject,
            SignerNotAfter = notAfter,
            CmsSignatureVerified = signatureVerified,
            MemberHashes = memberHashes,
            MemberNames = names,
            OsAttributes = os,
        };
    }

    // CTL := SEQUENCE { version, subjectUsage, listIdentifier?, sequenceNumber?, thisUpdate,
    //                   nextUpdate?, subjectAlgorithm, trustedSubjects? [0], extensions? [1] }
    // trustedSubjects := SEQUENCE OF TrustedSubject
    // TrustedSubject  := SEQUENCE { subjectIdentifier, subjectAttributes? }
    // subjectIdentifier := OCTET STRING  (the hash)
    // subjectAttributes := SET OF Attribute
    private static HashSet<string> ReadMemberHashes(ReadOnlyMemory<byte> ctl, HashSet<string> names, HashSet<CatalogOs> osAttrs)
    {
        HashSet<string> hashes = new(StringComparer.OrdinalIgnoreCase);
        // BER rules also accept DER, so catalogs in either encoding read the same.
        AsnReader reader = new(ctl, AsnEncodingRules.BER);
        reader = reader.ReadSequence();
        while (reader.HasData)
        {
            // Version, times and context-tagged elements are skipped; only universal SEQUENCEs are
            // tried as the member list.
            if (reader.PeekTag() != Asn1Tag.Sequence)
            {
                reader.ReadEncodedValue();
                continue;
            }
            ReadOnlyMemory<byte> ctlSequence = reader.ReadEncodedValue();
            // subjectUsage and subjectAlgorithm are SEQUENCEs too, but their first child is an OID
            // rather than a SEQUENCE, so they fail here and the scan moves on; the first element
            // that yields hashes wins.
            if (TryReadTrustedSubjects(ctlSequence, hashes, names, osAttrs) && hashes.Count > 0)
            {
                return hashes;
            }
        }
        // No member list found gives an empty set, not a failure, so Parse still succeeds.
        return hashes;
    }

    private static bool TryReadTrustedSubjects(ReadOnlyMemory<byte> element, HashSet<string> into, HashSet<string> names, HashSet<CatalogOs> osAttrs)
    {
        // Results are staged and merged only after the whole element parses, so a candidate that
        // fails halfway adds nothing to the shared sets.
        List<string> memberHashes = [];
        List<string> memberNames = [];
        List<CatalogOs> memberOs = [];
        try
        {
            AsnReader reader = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
            while (reader.HasData)
            {
                AsnReader subject = reader.ReadSequence();
                // Only the primitive OCTET STRING form is accepted as a subject identifier.
                if (subject.PeekTag() != new Asn1Tag(UniversalTagNumber.OctetString))
                {
                    return false;
                }
                // A null result rejects the whole element, not just this member.
                string hash = DecodeHashIdentifier(subject.ReadOctetString());
                if (hash is null)
                {
                    return false;
                }
                memberHashes.Add(hash);
                // Whatever follows the identifier is read as attribute sets; problems in them are
                // swallowed by ReadNames, so the member hash still counts.
                while (subject.HasData)
                {
                    ReadNames(subject.ReadEncodedValue(), memberNames, memberOs);
                }
            }
        }
        catch (AsnContentException)
        {
            return false;
        }

        foreach (string hash in memberHashes)
        {
            into.Add(hash);
        }
        foreach (string name in memberNames)
        {
            names.Add(name);
        }
        foreach (CatalogOs platform in memberOs)
        {
            osAttrs.Add(platform);
        }
        return memberHashes.Count > 0;
    }

    private static void ReadNames(ReadOnlyMemory<byte> attributes, List<string> into, List<CatalogOs> osInto)
    {
        // Subject attributes of the name-value type carry a tag and a BMPString value:
        // "File" yields a filename, "OSAttr" a list of operating systems.
        try
        {
            // A malformed set ends reading for this subject, but names and OS entries read before
            // the error are kept.
            AsnReader set = new AsnReader(attributes, AsnEncodingRules.BER).ReadSetOf();
            while (set.HasData)
            {
                AsnReader pair = set.ReadSequence();
                string attributeId = pair.ReadObjectIdentifier();
                AsnReader values = pair.ReadSetOf();
                while (values.HasData)
                {
                    ReadOnlyMemory<byte> encodedAttribute = values.ReadEncodedValue();
                    if (attributeId == CatNameValueOid)
                    {
                        // Each value is tried as both File and OSAttr; each reader returns nothing
                        // when the tag does not match, so at most one of them contributes.
                        string name = ReadNameValue(encodedAttribute);
                        if (name is not null && name.Length > 0)
                        {
                            into.Add(name);
                        }
                        osInto.AddRange(ReadOsAttribute(encodedAttribute));
                    }
                }
            }
        }
        catch (AsnContentException) { }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// A name-value attribute is a SEQUENCE { BMPString, INTEGER, OCTET STRING }.
    /// Decodes the tag and value.
    /// </summary>
    private static (string tag, byte[] value)? TryReadTagged(ReadOnlyMemory<byte> encoded)
    {
        AsnReader pair = new AsnReader(encoded, AsnEncodingRules.BER).ReadSequence();
        string tag = pair.ReadCharacterString(UniversalTagNumber.BMPString);
        // The INTEGER between tag and value is read only to move past it.
        pair.ReadInteger();
        return (tag, pair.ReadOctetString());
    }

    /// <summary>The filename part of a <c>File</c> name-value, or null.</summary>
    internal static string ReadNameValue(ReadOnlyMemory<byte> encoded)
    {
        if (TryReadTagged(encoded) is not (string tag, byte[] value)
            || !tag.Equals("File", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The value is UTF-16LE, possibly padded with trailing NULs.
        string name = Encoding.Unicode.GetString(value).TrimEnd('\0').Trim();
        if (name.Length == 0)
        {
            return null;
        }
        // Only the last path component is kept, with / and \ both treated as separators:
        // "x86/a.sys" gives "a.sys".
        string flat = name.Replace('/', '\\');
        int slash = flat.LastIndexOf('\\');
        return slash < 0 ? flat : flat[(slash + 1)..];
    }

    // A catalog that declares no OS list covers every version.
    public bool OsAttributesKnown => OsAttributes.Count > 0;

    public bool CoversWindows(int major, int minor) => Covers(OsAttributes, major, minor);

    /// <summary>
    /// An empty set covers everything; otherwise one declared version at or below the queried one
    /// is enough. Declared {10.0}: querying 10.0 or 11.0 gives true, 6.3 gives false. Platform is
    /// not compared.
    /// </summary>
    public static bool Covers(System.Collections.Generic.IReadOnlySet<CatalogOs> declared, int major, int minor)
        => declared.Count == 0 || declared.Any(o => o.Major < major || (o.Major == major && o.Minor <= minor));

    public readonly record struct CatalogOs(int Platform, int Major, int Minor)
    {
        public override string ToString() => $"{Platform}:{Major}.{Minor}";
    }

    /// <summary>
    /// An OSAttr value is a comma-separated list of platform:major.minor entries; the
    /// platform defaults to 2 (SPOSI_WINNT) when omitted. Malformed entries are skipped
    /// rather than rejecting the whole attribute.
    /// </summary>
    internal static IReadOnlyList<CatalogOs> ReadOsAttribute(ReadOnlyMemory<byte> encoded)
    {
        if (TryReadTagged(encoded) is not (string tag, byte[] value)
            || !tag.Equals("OSAttr", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }
        return ParseOsAttribute(Encoding.Unicode.GetString(value));
    }

    internal static IReadOnlyList<CatalogOs> ParseOsAttribute(string value)
    {
        List<CatalogOs> result = [];
        // "2:6.1, 10.0" gives (2,6,1) and (2,10,0); "x:6.1", "6" and "6.1.2" are each skipped.
        foreach (string part in value.TrimEnd('\0').Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // NULs may sit next to any entry, not only at the end of the list.
            string item = part.Trim().Trim('\0').Trim();
            if (item.Length == 0)
            {
                continue;
            }
                int platform = 2; // SPOSI_WINNT
                int separator = item.IndexOf(':');
                if (separator >= 0)
                {
                    // An unparsable platform drops this entry only; parsing continues with the
                    // next one.
                    if (!int.TryParse(item[..separator], out platform))
                    {
                        continue;
                    }
                    item = item[(separator + 1)..];
                }

                int dot = item.IndexOf('.');
                if (dot >= 0
                    && int.TryParse(item[..dot], out int major)
                    && int.TryParse(item[(dot + 1)..], out int minor))
                {
                    result.Add(new CatalogOs(platform, major, minor));
                }
        }
        return result;
    }

    /// <summary>
    /// Builds the signer's certificate chain without revocation checking and ignoring
    /// certificate validity periods.
    /// </summary>
    #pragma warning disable CA1416 // X509Chain is Windows-only in .NET 8+
    public static bool BuildChain(X509Certificate2 signer, out string status)
    {
        using X509Chain chain = new();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
        bool ok = chain.Build(signer);
        // On failure the status lists each distinct chain status once, joined by "; ".
        status = ok ? "trusted" : string.Join("; ", chain.ChainStatus.Select(s => s.Status.ToString()).Distinct());
        return ok;
    }
    #pragma warning restore CA1416

    /// <summary>
    /// Check one file against this catalog: the file's Authenticode hash (SHA256, then SHA1),
    /// then a flat hash of the whole file, for each algorithm in turn.
    /// </summary>
    public FileSignature Check(string fileName, ReadOnlySpan<byte> content)
    {
        // Per algorithm the Authenticode digest is tried before the flat one, so both SHA-256
        // forms are checked before any SHA-1 form.
        foreach (HashAlgorithmName algorithm in new[] { HashAlgorithmName.SHA256, HashAlgorithmName.SHA1 })
        {
            if (AuthenticodeHash.TryCompute(content, algorithm) is byte[] digest)
            {
                // Hex comes out uppercase; MemberHashes compares case-insensitively, so the casing
                // of stored hashes does not matter.
                string pe = Convert.ToHexString(digest);
                if (MemberHashes.Contains(pe))
                {
                    // The last field records which form matched, e.g. "pe-SHA256" or "flat-SHA1".
                    return new FileSignature(fileName, SignatureStatus.SignedAuthenticode, pe, "pe-" + algorithm.Name);
                }
            }

            string flat = algorithm == HashAlgorithmName.SHA256
                ? Convert.ToHexString(SHA256.HashData(content))
                : Convert.ToHexString(SHA1.HashData(content));
            if (MemberHashes.Contains(flat))
            {
                return new FileSignature(fileName, SignatureStatus.SignedAuthenticode, flat, "flat-" + algorithm.Name);
            }
        }

        return new FileSignature(fileName, SignatureStatus.NotInCatalog, "", "");
    }

    public string SignerSubject { get; private init; } = "";

    public int TrustResult { get; set; } = -1;

    /// <summary>
    /// Empty defaults let the results of a failed Parse be used without null checks.
    /// </summary>
    public IReadOnlySet<string> MemberHashes { get; private init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlySet<string> MemberNames { get; private init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlySet<CatalogOs> OsAttributes { get; private init; } = new HashSet<CatalogOs>();
}
