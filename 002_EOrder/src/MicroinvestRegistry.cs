using Microsoft.Win32;

namespace EOrder;

/// <summary>
/// This program's entry among the ERP's external programs in the current user's registry, one key
/// per executable, so e-order and e-delivery stand side by side.
/// </summary>
internal static class MicroinvestRegistry
{
    public const string ProgramsKey = @"Software\Microinvest\Warehouse Pro\External Programs";

    /// <summary>
    /// CreateSubKey opens an existing key, so registering again overwrites the values in place.
    /// </summary>
    public static (bool Ok, string Log) Register(string exePath)
    {
        string name = AppPaths.ProgramName;
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(ProgramsKey + @"\" + name);
            key.SetValue("Path", exePath);
            // The arguments use the same template as the Print Center entry.
            key.SetValue("Arguments", PrintCenterConfigBinder.ArgumentTemplate);
            // Local time in round-trip format.
            key.SetValue("Registered", DateTime.Now.ToString("O"));
            return (true, $"Регистрация: {name} → {exePath}{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            return (false, $"Регистрация: грешка за {name} — {ex.Message}{Environment.NewLine}");
        }
    }

    public static (bool Ok, string Log) Unregister()
    {
        string name = AppPaths.ProgramName;
        try
        {
            using RegistryKey? programs = Registry.CurrentUser.OpenSubKey(ProgramsKey, writable: true);
            // A missing parent key or entry still counts as success. Names are compared ignoring
            // case.
            if (programs is null || !programs.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                return (true, $"Няма регистрация на {name} за премахване.");

            // This removes the entry together with any subkeys below it.
            programs.DeleteSubKeyTree(name);
            return (true, $"Регистрацията на {name} е премахната.");
        }
        catch (Exception ex)
        {
            return (false, $"Премахване на регистрацията на {name}: грешка — {ex.Message}");
        }
    }
}
