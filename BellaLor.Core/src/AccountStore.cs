using System;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BellaLor.Core;

/// <summary>
/// Remembers the sign-in and the cloud's reply between visits. The password never goes in plain
/// text: what lands in the registry is the password's own MD5 hash, and that hash is then run
/// through DPAPI, protected to this Windows user, so the record is useless off the machine it was
/// saved on.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AccountStore
{
    private const string EmailValue = "Email";
    private const string HashValue = "Hash";
    private const string TokenValue = "Token";
    private const string TokenExpiresValue = "TokenExpires";
    private const string ProUntilValue = "ProUntil";
    private const string MaxPcsValue = "MaxPcs";
    private const string CheckedValue = "Checked";
    private const string ProForeverValue = "ProForever";
    private const string LicenceIdValue = "LicenceId";
    private const string LicenceProductValue = "LicenceProduct";
    private const string LicenceUntilValue = "LicenceUntil";
    private const string LicenceSeatsValue = "LicenceSeats";
    private const string LicenceCheckedValue = "LicenceChecked";
    private const string LicenceAutoRenewsValue = "LicenceAutoRenews";
    private const string LicenceWindowStateValue = "LicenceWindowState";

    /// <summary>The sub-key both halves of the record live in.</summary>
    internal static string KeyPath { get; set; } = @"SOFTWARE\Fabrikam Labs\BellaLorNet\Account";

    /// <summary>The DPAPI protection step, replaceable where real DPAPI is not available.</summary>
    internal static Func<byte[], byte[]> Protect { get; set; } =
        plain => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    /// <summary>The sign-in held for the rest of this session when Windows would not protect it.
    /// Cleared when signed out.</summary>
    private static Account? heldForThisRunOnly;

    /// <summary>The cloud's reply, held when Windows would not protect it, so the account the cloud
    /// just approved works for the rest of this run.</summary>
    private static EntitlementRecord? heldEntitlement;

    /// <summary>True when the sign-in had to be held for this session only because Windows would not
    /// save it.</summary>
    public static bool HeldForThisRunOnly =>
        heldForThisRunOnly is not null || heldEntitlement is not null;

    private static byte[]? TryProtect(string text)
    {
        try
        {
            // Encoded as UTF-8 because Load and LoadEntitlement decode the unprotected bytes as
            // UTF-8.
            return Protect(Encoding.UTF8.GetBytes(text));
        }
        catch (CryptographicException ex)
        {
            // Only the first loss per run is worth a line.
            if (!HeldForThisRunOnly)
            {
                AppLog.Warn(LogArea.Account, "Windows would not protect the sign-in, so it is kept for this run only: " + ex.Message);
            }
            return null;
        }
    }

    /// <summary>The stored sign-in, or <see langword="null"/> when there is none or it cannot be
    /// unprotected any more (say the account was moved to another machine).</summary>
    public static Account? Load()
    {
        // A held sign-in wins over the registry until SaveHash succeeds or SignOut clears it.
        if (heldForThisRunOnly is not null)
        {
            return heldForThisRunOnly;
        }
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
        string? email = key?.GetValue(EmailValue) as string;
        byte[]? stored = key?.GetValue(HashValue) as byte[];
        // An empty e-mail or an empty protected blob counts as no sign-in at all.
        if (string.IsNullOrEmpty(email) || stored is null || stored.Length == 0)
        {
            return null;
        }
        try
        {
            byte[] plain = ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
            return new Account(email, Encoding.UTF8.GetString(plain));
        }
        catch (CryptographicException)
        {
            // A blob protected for another user or machine cannot be opened here. It reads as
            // signed out, and the registry values are left as they are.
            return null;
        }
    }

    /// <summary>Saves a sign-in by its password: the MD5 hash is what is stored, so the raw password
    /// is never written anywhere.</summary>
    public static void Save(string email, string password)
    {
        // The 16-byte MD5 digest becomes 32 hexadecimal characters. Convert.ToHexString emits
        // upper case, so it is lowered to give one fixed form.
        string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();
        SaveHash(email, hash);
    }

    /// <summary>Saves a sign-in that already carries its MD5 hash.</summary>
    public static void SaveHash(string email, string passwordMd5)
    {
        byte[]? protectedHash = TryProtect(passwordMd5);
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (protectedHash is null)
        {
            // The record must not outlive the run under either name: Load() reads heldForThisRunOnly
            // first, so leaving an old one behind would keep handing back a password the user has
            // just changed (clearing the registry removes the only other reader).
            heldForThisRunOnly = new Account(email, passwordMd5);
            key?.DeleteValue(EmailValue, false);
            key?.DeleteValue(HashValue, false);
            return;
        }
        // A successful save drops the held copy so Load goes back to reading the registry.
        heldForThisRunOnly = null;
        key?.SetValue(EmailValue, email);
        key?.SetValue(HashValue, protectedHash, RegistryValueKind.Binary);
    }

    /// <summary>Forgets the sign-in <em>and</em> its cloud reply, so a signed-out machine does not
    /// keep "talking" as the previous account. The sub-key survives for the licence record.</summary>
    public static void SignOut()
    {
        heldForThisRunOnly = null;
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        key?.DeleteValue(EmailValue, false);
        key?.DeleteValue(HashValue, false);
        // Only the token values go. The licence values in the same sub-key stay.
        ForgetEntitlement();
    }

    // The cloud's reply, so a sign-in made yesterday is still Pro today without asking.

    /// <summary>The last saved reply, or <see langword="null"/> when there is none or its token
    /// has already run out.</summary>
    public static EntitlementRecord? LoadEntitlement()
    {
        if (heldEntitlement is EntitlementRecord held)
        {
            // While a reply is held, the registry is never consulted, even once the held token has
            // run out. The expired record stays held and simply reads as nothing until it is
            // replaced or forgotten.
            return held.TokenExpiresUtc > DateTime.UtcNow ? held : null;
        }
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
        if (key?.GetValue(TokenValue) is not byte[] stored || stored.Length == 0)
        {
            return null;
        }
        string token;
        try
        {
            token = Encoding.UTF8.GetString(ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser));
        }
        catch (CryptographicException)
        {
            return null;
        }
        DateTime? tokenExpires = ReadDate(key, TokenExpiresValue);
        // A missing or unreadable expiry counts as expired. The stored values are not deleted
        // here.
        if (tokenExpires is null || tokenExpires <= DateTime.UtcNow)
        {
            return null;
        }
        DateTime? proUntil = ReadDate(key, ProUntilValue);
        // A missing count reads as 0 seats. A negative count means unlimited (see UnlimitedPcs).
        int maxPcs = key.GetValue(MaxPcsValue) is int seats ? seats : 0;
        // A missing check time falls back to now.
        DateTime checkedUtc = ReadDate(key, CheckedValue) ?? DateTime.UtcNow;
        bool proForever = key.GetValue(ProForeverValue) is int forever && forever != 0;
        return new EntitlementRecord(token, tokenExpires.Value, proUntil, maxPcs, checkedUtc, proForever);
    }

    /// <summary>Caches the cloud's reply.</summary>
    public static void SaveEntitlement(string token, DateTime tokenExpiresUtc, DateTime? proUntil, int maxPcs,
        bool proForever = false)
    {
        byte[]? protectedToken = TryProtect(token);
        if (protectedToken is null)
        {
            // Without this the cloud's answer would be lost and the app would look like it had
            // forgotten the user; it is held for this run instead.
            heldEntitlement = new EntitlementRecord(token, tokenExpiresUtc, proUntil, maxPcs, DateTime.UtcNow, proForever);
            // Any earlier stored reply is removed so it cannot come back on a later run, after the
            // held one has gone with this process.
            DeleteStoredEntitlement();
            return;
        }
        heldEntitlement = null;
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (key is null)
        {
            return;
        }
        key.SetValue(TokenValue, protectedToken, RegistryValueKind.Binary);
        WriteDate(key, TokenExpiresValue, tokenExpiresUtc);
        WriteDate(key, CheckedValue, DateTime.UtcNow);
        key.SetValue(MaxPcsValue, maxPcs, RegistryValueKind.DWord);
        if (proUntil is DateTime until)
        {
            WriteDate(key, ProUntilValue, until);
        }
        else
        {
            // With no end date the old value is removed, so an earlier end date cannot be read
            // back with the new reply.
            key.DeleteValue(ProUntilValue, false);
        }
        // Written as 0 or 1; the reader treats any non-zero DWORD as true.
        key.SetValue(ProForeverValue, proForever ? 1 : 0, RegistryValueKind.DWord);
    }

    /// <summary>What the user has now, across both records: Pro up to (or indefinitely), and
    /// whether it never ends.</summary>
    public readonly record struct ProStanding(bool IsPro, DateTime? EndsOn, bool Forever);

    /// <summary>A saved sign-in: the e-mail and the password's MD5 hash.</summary>
    public sealed record Account(string Email, string PasswordMd5);

    /// <summary>The cloud's reply for the signed-in account.</summary>
    public sealed record EntitlementRecord(string Token, DateTime TokenExpiresUtc, DateTime? ProUntil, int MaxPcs,
        DateTime CheckedUtc, bool ProForever = false)
    {
        /// <summary>True when the account is Pro right now.</summary>
        public bool IsProNow => ProForever || (ProUntil is DateTime until && until > DateTime.UtcNow);

        /// <summary>When Pro ends, or <see langword="null"/> when it never does.</summary>
        public DateTime? EndsOn => ProForever ? null : ProUntil;

        /// <summary>True when the account may be used on any number of PCs.</summary>
        public bool UnlimitedPcs => MaxPcs < 0;
    }

    /// <summary>The licence cached for this machine.</summary>
    public sealed record LicenceRecord(long LicenceId, string ProductCode, DateTime? ProUntil, int Seats,
        DateTime CheckedUtc, bool? AutoRenews = null, string? WindowState = null)
    {
        /// <summary>True when the licence has no end date or has not run out yet.</summary>
        public bool IsProNow => ProUntil is not DateTime until || until > DateTime.UtcNow;
    }

    /// <summary>Working out what the user has now: Pro until whichever of the user's own subscription
    /// and the machine's licence runs out later.</summary>
    public static ProStanding Standing(EntitlementRecord? account, LicenceRecord? licence)
    {
        bool accountPro = account?.IsProNow ?? false;
        bool licencePro = licence?.IsProNow ?? false;
        if (!accountPro && !licencePro)
        {
            return new ProStanding(false, null, false);
        }
        // A live record with no end date on EITHER side makes standing infinite, since infinite
        // beats any finite end.
        if ((accountPro && account!.EndsOn is null) || (licencePro && licence!.ProUntil is null))
        {
            return new ProStanding(true, null, true);
        }
        // Infinite is decided above, so each end date can only be the live one.
        DateTime? accountEnds = accountPro ? account!.EndsOn : null;
        DateTime? licenceEnds = licencePro ? licence!.ProUntil : null;
        // One live side gives its own end date. With both live, the later one wins: an account
        // ending on day 10 and a licence ending on day 20 give day 20.
        DateTime? ends = accountEnds is null
            ? licenceEnds
            : licenceEnds is null ? accountEnds : (accountEnds > licenceEnds ? accountEnds : licenceEnds);
        return new ProStanding(true, ends, false);
    }

    /// <summary>Reads the last cached licence, or <see langword="null"/> when there is none.</summary>
    public static LicenceRecord? LoadLicence()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // SaveLicence writes a QWORD, but a DWORD value is accepted too. Convert.ToInt64 widens
        // either boxed type.
        if (key?.GetValue(LicenceIdValue) is not (int or long))
        {
            return null;
        }
        long licenceId = Convert.ToInt64(key.GetValue(LicenceIdValue));
        // Zero or a negative id is treated as no licence.
        if (licenceId <= 0)
        {
            return null;
        }
        string productCode = key.GetValue(LicenceProductValue) as string ?? "";
        DateTime? proUntil = ReadDate(key, LicenceUntilValue);
        // Unlike MaxPcs, a missing seat count defaults to 1.
        int seats = key.GetValue(LicenceSeatsValue) is int n ? n : 1;
        DateTime checkedUtc = ReadDate(key, LicenceCheckedValue) ?? DateTime.UtcNow;
        // A missing flag stays null (unknown) rather than reading as false.
        bool? autoRenews = key.GetValue(LicenceAutoRenewsValue) is int renews ? renews != 0 : null;
        string? windowState = key.GetValue(LicenceWindowStateValue) as string;
        return new LicenceRecord(licenceId, productCode, proUntil, seats, checkedUtc, autoRenews, windowState);
    }

    /// <summary>
    /// Caches the licence for this machine, so an offline run still knows what it holds.
    /// </summary>
    public static void SaveLicence(long licenceId, string productCode, DateTime? proUntil, int seats,
        bool? autoRenews = null, string? windowState = null)
    {
        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (key is null)
        {
            return;
        }
        // QWORD so the full 64-bit id survives the round trip.
        key.SetValue(LicenceIdValue, licenceId, RegistryValueKind.QWord);
        key.SetValue(LicenceProductValue, productCode);
        key.SetValue(LicenceSeatsValue, seats, RegistryValueKind.DWord);
        WriteDate(key, LicenceCheckedValue, DateTime.UtcNow);
        if (proUntil is DateTime until)
        {
            WriteDate(key, LicenceUntilValue, until);
        }
        else
        {
            key.DeleteValue(LicenceUntilValue, false);
        }
        if (autoRenews is bool renews)
        {
            key.SetValue(LicenceAutoRenewsValue, renews ? 1 : 0, RegistryValueKind.DWord);
        }
        else
        {
            key.DeleteValue(LicenceAutoRenewsValue, false);
        }
        // An empty state is deleted rather than written, so it reads back as null, not as an empty
        // string.
        if (!string.IsNullOrEmpty(windowState))
        {
            key.SetValue(LicenceWindowStateValue, windowState);
        }
        else
        {
            key.DeleteValue(LicenceWindowStateValue, false);
        }
    }

    /// <summary>Forgets the cached licence (its cloud reply is kept — it describes the user, not
    /// the machine).</summary>
    public static void ForgetLicence()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        foreach (string name in (string[])
                 [LicenceIdValue, LicenceProductValue, LicenceUntilValue, LicenceSeatsValue,
                  LicenceCheckedValue, LicenceAutoRenewsValue])
        {
            key?.DeleteValue(name, false);
        }
    }

    /// <summary>Forgets the cloud's reply, held or stored.</summary>
    public static void ForgetEntitlement()
    {
        heldEntitlement = null;
        DeleteStoredEntitlement();
    }

    private static void DeleteStoredEntitlement()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        // Only the cloud-reply values are removed. Sign-in and licence values in the same sub-key
        // are untouched.
        foreach (string name in (string[])
                 [TokenValue, TokenExpiresValue, ProUntilValue, MaxPcsValue, CheckedValue, ProForeverValue])
        {
            key?.DeleteValue(name, false);
        }
    }

    /// <summary>
    /// The "o" format of a UTC value ends in Z, which ParseDate reads back as Utc. ToUniversalTime
    /// treats an Unspecified value as local time before shifting it.
    /// </summary>
    private static void WriteDate(RegistryKey key, string name, DateTime value) =>
        key.SetValue(name, value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));

    private static DateTime? ReadDate(RegistryKey key, string name) => ParseDate(key.GetValue(name) as string);

    /// <summary>Reads a date this store wrote. Values carrying <c>Z</c> are taken as UTC, values
    /// carrying an offset are converted to UTC, and values without either are treated as UTC.</summary>
    internal static DateTime? ParseDate(string? text)
    {
        // RoundtripKind keeps Z as Utc and turns an offset into Local. Null or unparsable text
        // gives null.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
        {
            return null;
        }
        // A value with neither marker is stamped as UTC without shifting its clock time.
        return (parsed.Kind switch
        {
            DateTimeKind.Utc => parsed,
            DateTimeKind.Local => parsed.ToUniversalTime(),
            _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc),
        });
    }
}
