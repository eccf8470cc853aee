/*
 * Builds a driver package zip on disk for tests. The INF text comes from the record's settings,
 * and PE headers stand in for the .sys files. A catalog can be added whose members carry
 * Authenticode-style SHA-1 tags of the zipped files. Write gathers the entries by name, adds the
 * catalog last so it covers what came before, and stores them all in the zip.
 */
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BellaLor.Tests.Support;

/// <summary>A driver package zip: <c>new TestPackage { Version = "2.0.0.0" }.Write(folder)</c> returns its path (INF <c>{Name}.inf</c>, x86 and amd64 models of <c>PCI\VEN_8086&amp;DEV_1234</c>, <c>{Name}x86.sys</c>/<c>{Name}x64.sys</c>, catalog <c>{Name}.cat</c>).</summary>
public sealed record TestPackage
{
    /// <summary>
    /// Signed lists every entry. NotListingSys writes a catalog that leaves out the .sys files.
    /// Missing names a catalog in the INF but writes none. None neither names nor writes one.
    /// </summary>
    public enum CatalogKind { Signed, NotListingSys, Missing, None }

    public string Name { get; init; } = "pkg";
    public string Version { get; init; } = "1.0.0.0";
    /// <summary>False leaves the .sys files the INF copies out of the zip.</summary>
    public bool WithSys { get; init; } = true;
    public CatalogKind Catalog { get; init; } = CatalogKind.Signed;
    /// <summary>More entries (name → text), e.g. a second INF.</summary>
    public IReadOnlyDictionary<string, string> Extra { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Version goes into DriverVer. The CatalogFile line is left empty only for CatalogKind.None.
    /// </summary>
    public string Inf => $$"""
        [Version]
        Signature="$WINDOWS NT$"
        Class=System
        ClassGuid={4d36e97d-e325-11ce-bfc1-08002be10318}
        Provider=%Maker%
        DriverVer=03/14/2024,{{Version}}
        {{(Catalog == CatalogKind.None ? "" : $"CatalogFile={Name}.cat")}}

        [Manufacturer]
        %Maker%=Models,NTx86,NTamd64

        [Models.NTx86]
        %Device%=Install,PCI\VEN_8086&DEV_1234

        [Models.NTamd64]
        %Device%=Install,PCI\VEN_8086&DEV_1234

        [Install.NTx86]
        CopyFiles=Files.x86

        [Install.NTamd64]
        CopyFiles=Files.x64

        [Files.x86]
        {{Name}}x86.sys

        [Files.x64]
        {{Name}}x64.sys

        [Strings]
        Maker="Test Maker"
        Device="Test Device"
        """;

    public string Write(string folder)
    {
        // Entries are keyed by name, so an Extra entry with the same name as the INF or a .sys
        // replaces it.
        var files = new Dictionary<string, byte[]> { [Name + ".inf"] = Encoding.UTF8.GetBytes(Inf) };
        if (WithSys)
        {
            files[Name + "x86.sys"] = Pe(0x014C);
            files[Name + "x64.sys"] = Pe(0x8664);
        }
        foreach (var (name, text) in Extra)
            files[name] = Encoding.UTF8.GetBytes(text);
        // The catalog is computed over the entries gathered so far, so it also lists the INF and
        // any Extra entries, but never itself.
        if (Catalog is CatalogKind.Signed or CatalogKind.NotListingSys)
            files[Name + ".cat"] = Cat(files.Where(f => Catalog == CatalogKind.Signed || !f.Key.EndsWith(".sys")));

        var path = System.IO.Path.Combine(folder, Name + ".zip");
        // The using declaration closes the archive before the method hands back, so the zip is
        // complete when the caller opens the path.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, bytes) in files)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(bytes);
        }
        return path;
    }

    /// <summary>A header-only PE32 (x86) or PE32+ image with the given COFF machine.</summary>
    public static byte[] Pe(ushort machine)
    {
        // Any machine other than 0x014C gets a PE32+ optional header (240 bytes) instead of a PE32
        // one (224 bytes).
        bool plus = machine != 0x014C;
        // The optional header starts at 0x58: a 0x40 DOS area, 4 signature bytes and the 20-byte
        // COFF header. An amd64 image is therefore 0x58 + 240 = 328 bytes.
        var pe = new byte[0x58 + (plus ? 240 : 224)];
        pe[0] = (byte)'M'; pe[1] = (byte)'Z';
        // e_lfanew points at the PE signature just after the DOS area.
        pe[0x3C] = 0x40;
        "PE\0\0"u8.CopyTo(pe.AsSpan(0x40));
        BitConverter.TryWriteBytes(pe.AsSpan(0x44), machine);
        // SizeOfOptionalHeader sits 16 bytes into the COFF header, followed by the optional
        // header's magic, 0x10B or 0x20B.
        BitConverter.TryWriteBytes(pe.AsSpan(0x54), (ushort)(plus ? 240 : 224));
        BitConverter.TryWriteBytes(pe.AsSpan(0x58), (ushort)(plus ? 0x20B : 0x10B));
        // The data directory count is at optional-header offset 92 for PE32 and 108 for PE32+; all
        // directories stay zero.
        BitConverter.TryWriteBytes(pe.AsSpan(0x58 + (plus ? 108 : 92)), 16); // NumberOfRvaAndSizes
        return pe;
    }

    /// <summary>A catalog as Windows lays it out: CMS SignedData over a CTL whose members are UTF-16 hex SHA-1 tags, each with its File name.</summary>
    static byte[] Cat(IEnumerable<KeyValuePair<string, byte[]>> members)
    {
        // The DER body is the certificate trust list: list identifier, a fresh random GUID, the
        // current time, the member algorithm, then one sequence per member. Two calls therefore
        // never give the same bytes.
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            using (w.PushSequence()) w.WriteObjectIdentifier("1.3.6.1.4.1.311.12.1.1");
            w.WriteOctetString(Guid.NewGuid().ToByteArray());
            w.WriteUtcTime(DateTimeOffset.UtcNow);
            using (w.PushSequence()) { w.WriteObjectIdentifier("1.3.6.1.4.1.311.12.1.2"); w.WriteNull(); }
            using (w.PushSequence())
                foreach (var (name, bytes) in members)
                    using (w.PushSequence())
                    {
                        // The tag is the uppercase hex SHA-1 of the file's Authenticode bytes,
                        // written as UTF-16 with a terminating NUL.
                        w.WriteOctetString(Encoding.Unicode.GetBytes(Convert.ToHexString(SHA1.HashData(SubjectBytes(bytes))) + "\0"));
                        using (w.PushSetOf())
                        using (w.PushSequence())
                        {
                            w.WriteObjectIdentifier("1.3.6.1.4.1.311.12.2.1");
                            using (w.PushSetOf())
                            using (w.PushSequence())
                            {
                                // Each member carries a single name attribute, "File", whose value
                                // is the entry name as NUL-terminated UTF-16.
                                w.WriteCharacterString(UniversalTagNumber.BMPString, "File");
                                w.WriteInteger(0x10010001);
                                w.WriteOctetString(Encoding.Unicode.GetBytes(name + "\0"));
                            }
                        }
                    }
        }

        // Each catalog is signed with a new 2048-bit key and a self-signed certificate valid from
        // a day ago to a year ahead, so no two catalogs share a signer.
        using var key = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=Test Maker", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var cms = new SignedCms(new ContentInfo(new Oid("1.3.6.1.4.1.311.10.1"), w.Encode()));
        cms.ComputeSignature(new CmsSigner(cert));
        return cms.Encode();
    }

    /// <summary>What Authenticode hashes of a PE: all but the checksum and the security directory entry.</summary>
    static byte[] SubjectBytes(byte[] file)
    {
        // Anything not starting with MZ, such as the INF, is hashed whole.
        if (file is not [(byte)'M', (byte)'Z', ..]) return file;
        // The checksum is at optional-header offset 64. The security entry is the fifth data
        // directory, 32 bytes past the directory start (96 for PE32, 112 when the magic is 0x20B).
        // For a PE32 image the checksum therefore sits at 152 and the security entry at 216.
        int checksum = 0x58 + 64, security = 0x58 + (file[0x58] == 0x0B && file[0x59] == 0x02 ? 112 : 96) + 32;
        // Four checksum bytes and the eight-byte directory entry are dropped. A 312-byte PE32
        // keeps bytes 0–151, 156–215 and 224–311.
        return [.. file[..checksum], .. file[(checksum + 4)..security], .. file[(security + 8)..]];
    }
}
