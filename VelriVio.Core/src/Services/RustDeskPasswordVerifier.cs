namespace VelriVio.Core.Services;

/// <summary>
/// Rezultatul verificării că parola RustDesk a fost chiar scrisă în configul serviciului.
/// </summary>
/// <param name="Verified">Adevărat doar dacă parola NOUĂ e efectiv prezentă în config după setare.</param>
/// <param name="Detail">Detaliu tehnic pentru jurnal când nu s-a reușit (ex. „serviciul nu e pornit").</param>
public readonly record struct PasswordVerifyResult(bool Verified, string? Detail);

/// <summary>
/// Verifică SCRIEREA EFECTIVĂ a parolei după ce RustDesk --password a raportat succes.
///
/// Criteriile de „verificat": serviciul rulează ȘI configul conține cheia `password`
/// NEGOALĂ, diferită de valoarea de dinainte de setare.
/// </summary>
public interface IRustDeskPasswordVerifier
{
    /// <summary>
    /// Verification succeeds only if all three checks pass.
    /// </summary>
    PasswordVerifyResult Verify(string serviceConfigPath, string preSetPasswordField, bool serviceRunning);
}

public sealed class RustDeskPasswordVerifier : IRustDeskPasswordVerifier
{
    /// <param name="serviceConfigPath">Calea configului serviciului RustDesk.</param>
    /// <param name="preSetPasswordField">Valoarea parolei RustDesk înainte de setare — dacă
    /// e identică cu cea după, e repeat-set ignorat și marcăm eșec.</param>
    /// <param name="serviceRunning">Starea serviciului, pasată explicit (nu o citim aici).</param>
    public PasswordVerifyResult Verify(string serviceConfigPath, string preSetPasswordField, bool serviceRunning)
    {
        // The check fails before the file is read whenever the service is not running, even if the
        // config already holds a new value.
        if (!serviceRunning)
        {
            return new PasswordVerifyResult(false, "serviciul RustDesk nu rulează");
        }

        string? currentField = ReadPasswordField(serviceConfigPath);
        // A present but blank value, such as password = "", fails the same way as a missing key or
        // a missing file.
        if (string.IsNullOrWhiteSpace(currentField))
        {
            return new PasswordVerifyResult(false, "câmpul password lipsește după setare");
        }
        // The comparison is ordinal, so a value that differs only in case counts as changed. A
        // null previous value never equals a non-empty current one.
        if (string.Equals(currentField, preSetPasswordField, StringComparison.Ordinal))
        {
            return new PasswordVerifyResult(false, "parola nu s-a schimbat (repeat-set ignorat)");
        }

        return new PasswordVerifyResult(true, null);
    }

    /// <summary>
    /// Citește câmpul `password` din configul TOML RustDesk (format simplu `password = "..."`);
    /// null dacă fișierul lipsește sau câmpul e absent.
    /// </summary>
    public static string? ReadPasswordField(string configPath)
    {
        if (!File.Exists(configPath))
        {
            return null;
        }

        foreach (string rawLine in File.ReadAllLines(configPath))
        {
            string line = rawLine.Trim();
            int assignIndex = line.IndexOf('=');
            // Only the first line whose key is "password" counts, and the key match ignores case.
            // A line without '=' is skipped; a value that itself holds '=' is kept whole, because
            // the split is at the first '='.
            if (assignIndex >= 0
                && string.Equals(line.Substring(0, assignIndex).Trim(), "password", StringComparison.OrdinalIgnoreCase))
            {
                // Cheia "password " (cu spațiu înainte de =) e acoperită de Trim pe toată
                // partea stângă; din valoare se elimină delimitatorii ' și ".
                return line[(assignIndex + 1)..].Trim().Trim('\'', '"');
            }
        }

        return null;
    }
}
