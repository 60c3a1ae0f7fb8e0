using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZALDEREN.Translator;

/// <summary>
/// The service allows one trial per computer by this value. It is a hash of the Windows
/// MachineGuid, so it is the same for every user of the computer and survives deleting the app's
/// files, while the raw identifier never leaves the machine.
/// </summary>
public static class DeviceIdentity
{
    static string? current;

    public static string Current => current ??= Read();

    static string Read()
    {
        // The 64-bit view is read even from a 32-bit process, where the key would be redirected.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machine = key?.GetValue("MachineGuid") as string ?? throw new InvalidOperationException("This computer has no machine identifier.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine))).ToLowerInvariant();
    }
}
