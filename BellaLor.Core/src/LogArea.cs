namespace BellaLor.Core;

/// <summary>The part of the program a log line comes from.</summary>
public enum LogArea
{
    Account,
    App,
    Code,
    General,
    Install,
    Launch,
    Licence,
    MoreApps,
    Restart,
    Scan,
    Support,
    Upload,
    UI,
}
