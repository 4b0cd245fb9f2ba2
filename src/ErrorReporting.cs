/*
 * Switches error-reporting settings in the registry on or off and, when disabling, excludes each
 * given process name from Windows Error Reporting through the native faultrep.dll export.
 * DisableErrorReporting writes DWORD 2 to one value under a LocalMachine key, and 1 to another
 * value under the same subkey path in both CurrentUser and LocalMachine. EnableErrorReporting
 * writes 0 to those same three values. Keys that do not exist are skipped and never created, and
 * the first exception, such as lacking write access to LocalMachine, is logged and ends the
 * remaining steps.
 */
namespace InstInterface {
  public class ErrorReporting {
    /// <summary>
    /// Returns the native result, which the loop below ignores.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("faultrep.dll", EntryPoint = "AddERExcludedApplication", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool AddWERExcludedApplication(string procName);

    public ErrorReporting() {
    }

    public static void DisableErrorReporting(System.Collections.Generic.List<string> procNames) {
      try {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringDecryptor.Get(413692788), true);
        if (key != null) {
          key.SetValue(StringDecryptor.Get(413692841), 2, Microsoft.Win32.RegistryValueKind.DWord);
          key.Close();
        }
        key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringDecryptor.Get(413692857), true);
        if (key != null) {
          key.SetValue(StringDecryptor.Get(413692896), 1, Microsoft.Win32.RegistryValueKind.DWord);
          key.Close();
        }
        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringDecryptor.Get(413692857), true);
        if (key != null) {
          key.SetValue(StringDecryptor.Get(413692896), 1, Microsoft.Win32.RegistryValueKind.DWord);
          key.Close();
        }
        // Runs only if all three registry steps get through without throwing.
        foreach (string procName in procNames) {
          AddWERExcludedApplication(procName);
        }
      } catch (System.Exception ex) {
        Logger.Write(string.Empty, ex);
      }
    }

    /// <summary>
    /// Only the three registry values are reset; nothing here touches the process names that
    /// DisableErrorReporting excluded.
    /// </summary>
    public static void EnableErrorReporting() {
      try {
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringDecryptor.Get(413692788), true);
        if (key != null) {
          key.SetValue(StringDecryptor.Get(413692841), 0, Microsoft.Win32.RegistryValueKind.DWord);
          key.Close();
        }
        key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringDecryptor.Get(413692857), true);
        if (key != null) {
          key.SetValue(StringDecryptor.Get(413692896), 0, Microsoft.Win32.RegistryValueKind.DWord);
          key.Close();
        }
        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringDecryptor.Get(413692857), true);
        if (key != null) {
          key.SetValue(StringDecryptor.Get(413692896), 0, Microsoft.Win32.RegistryValueKind.DWord);
          key.Close();
        }
      } catch (System.Exception ex) {
        Logger.Write(string.Empty, ex);
      }
    }
  }
}
