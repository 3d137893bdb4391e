// Trial counting is the program's own and runs for real. Activation belongs to the vendor's licence
// server, which is not part of this code: this is a plain stand-in for it, so IsActivated() is
// always false and GetExpiryDate() empty. No key, setting or file activates the program.
using System.IO;

namespace JaldeVik.Services;

/// <summary>
/// The trial of 10 uses, kept per user as a number in a small file under ApplicationData.
/// </summary>
public static class LicenseService
{
    private const int TrialUses = 10;

    public static event EventHandler? TrialCountChanged;

    private static string TrialFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JaldeVik", "trial.dat");

    public static bool IsActivated() => false;

    public static string GetExpiryDate() => string.Empty;

    /// <summary>
    /// A missing file means the trial has not started; an unreadable one leaves no uses.
    /// </summary>
    public static int GetRemainingTrialUses()
    {
        if (!File.Exists(TrialFile)) return TrialUses;
        return int.TryParse(File.ReadAllText(TrialFile), out var remaining) ? Math.Clamp(remaining, 0, TrialUses) : 0;
    }

    /// <summary>
    /// Returns 0 when no use remains; otherwise spends one and returns the count it had before.
    /// </summary>
    public static int UseTrial()
    {
        var remaining = GetRemainingTrialUses();
        if (remaining == 0) return 0;

        Directory.CreateDirectory(Path.GetDirectoryName(TrialFile)!);
        File.WriteAllText(TrialFile, (remaining - 1).ToString());
        TrialCountChanged?.Invoke(null, EventArgs.Empty);
        return remaining;
    }
}
