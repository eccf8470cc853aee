namespace BellaLor.Parser;

/// <summary>
/// One file's verdict against the package's catalogs. SignedAuthenticode sorts lowest, so
/// ordering several verdicts for one file puts a signed one first.
/// </summary>
public enum SignatureStatus
{
    /// <summary>A usable catalog lists the file's hash.</summary>
    SignedAuthenticode,
    /// <summary>No usable catalog lists the file's hash.</summary>
    NotInCatalog,
    /// <summary>The INFs declare no catalog.</summary>
    NoCatalogDeclared,
    /// <summary>A declared catalog is not in the package.</summary>
    CatalogMissing,
    /// <summary>A catalog that failed to parse or whose trust did not hold.</summary>
    CatalogInvalid,
}
