namespace BellaLor.App;

/// <summary>The two palettes the program ships; Dark is the default.</summary>
public enum AppTheme
{
    Dark,
    Light,
}
