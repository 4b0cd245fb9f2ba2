/*
 * Makes sure a required .NET Framework version is present and runs its bundled setup when it is
 * not. Do compares VersionDotNet with the names GetAllDotNetVersions builds from the registry. On
 * a miss it writes the embedded setup resource into a temporary folder, runs it with Parameters,
 * waits for it to exit and checks the exit code. The temporary folder is deleted on both success
 * and failure.
 */
namespace InstInterface.InstallerActions {
  public class CheckOrInstallDotNetFrameworkAction : InstallerAction {
    /// <summary>
    /// Exit codes that count as success; when null or empty, any exit code is accepted.
    /// </summary>
    public System.Collections.Generic.List<int> SuccessCodes;
    private string resourceName;
    private string versionDotNet;
    private string parameters;

    public CheckOrInstallDotNetFrameworkAction() {
    }

    public string ResourceName {
      get {
        return resourceName;
      }
      set {
        resourceName = value;
      }
    }

    /// <summary>
    /// Must equal, with exact case, one of the names GetAllDotNetVersions returns, or the setup
    /// runs even when that version is installed.
    /// </summary>
    public string VersionDotNet {
      get {
        return versionDotNet;
      }
      set {
        versionDotNet = value;
      }
    }

    public string Parameters {
      get {
        return parameters;
      }
      set {
        parameters = value;
      }
    }

    public override string Name {
      get {
        return StringDecryptor.Get(413692179);
      }
    }

    public System.Collections.Generic.List<string> GetAllDotNetVersions() {
      System.Collections.Generic.List<string> versions = new System.Collections.Generic.List<string>();
      try {
        Microsoft.Win32.RegistryKey setupKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringDecryptor.Get(413692246));
        if (setupKey != null) {
          Microsoft.Win32.RegistryKey versionKey = setupKey.OpenSubKey(StringDecryptor.Get(413692289));
          // An absent install flag reads as 0. The (int) cast throws when the value is not a
          // DWORD, and the catch then returns only the versions found so far.
          if (versionKey != null && (int)versionKey.GetValue(StringDecryptor.Get(413692304), 0) == 1) {
            // The name added can be a different string from the subkey opened, so VersionDotNet
            // has to match the added name.
            versions.Add(StringDecryptor.Get(413692390));
          }
          versionKey = setupKey.OpenSubKey(StringDecryptor.Get(413692411));
          if (versionKey != null && (int)versionKey.GetValue(StringDecryptor.Get(413692304), 0) == 1) {
            versions.Add(StringDecryptor.Get(413692411));
          }
          versionKey = setupKey.OpenSubKey(StringDecryptor.Get(413692364));
          if (versionKey != null && (int)versionKey.GetValue(StringDecryptor.Get(413692304), 0) == 1) {
            versions.Add(StringDecryptor.Get(413692364));
          }
          versionKey = setupKey.OpenSubKey(StringDecryptor.Get(413692353));
          if (versionKey != null && (int)versionKey.GetValue(StringDecryptor.Get(413692304), 0) == 1) {
            versions.Add(StringDecryptor.Get(413692369));
          }
          versionKey = setupKey.OpenSubKey(StringDecryptor.Get(413691939));
          if (versionKey != null && (int)versionKey.GetValue(StringDecryptor.Get(413692304), 0) == 1) {
            versions.Add(StringDecryptor.Get(413691953));
          }
          // The same subkey is read again for its version string, and the entry is added only when
          // that string starts with the given prefix and the install flag is 1. If the version
          // value is absent, StartsWith throws and the catch returns what was found before.
          versionKey = setupKey.OpenSubKey(StringDecryptor.Get(413691939));
          if (versionKey != null) {
            string version = (string)versionKey.GetValue(StringDecryptor.Get(413691905));
            int installed = (int)versionKey.GetValue(StringDecryptor.Get(413692304), 0);
            if (version.StartsWith(StringDecryptor.Get(413691927)) && installed == 1) {
              versions.Add(StringDecryptor.Get(413692009));
            }
          }
        }
      } catch (System.Exception ex) {
        // Errors are logged and never raised, so a registry failure looks like fewer installed
        // versions and leads Do to run the setup.
        Logger.Write(StringDecryptor.Get(413692002) + ex, ex);
      }
      return versions;
    }

    public override bool Do() {
      Processor.ReportProgress(StringDecryptor.Get(413692179), StartPercent, true);
      // The folder path comes from a format string applied to the system temp path; an existing
      // folder there is reused and then deleted with all its contents in the finally block.
      string tempDirectory = string.Format(StringDecryptor.Get(413691999), System.IO.Path.GetTempPath());
      if (!System.IO.Directory.Exists(tempDirectory)) {
        System.IO.Directory.CreateDirectory(tempDirectory);
      }
      try {
        if (!GetAllDotNetVersions().Contains(VersionDotNet)) {
          byte[] setupData = ResourcesProvider.GetResource(ResourceName);
          string setupPath = string.Format(StringDecryptor.Get(413692093), tempDirectory, ResourceName);
          System.IO.File.WriteAllBytes(setupPath, setupData);
          System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo { FileName = setupPath, Arguments = Parameters };
          int exitCode;
          using (System.Diagnostics.Process process = new System.Diagnostics.Process { StartInfo = startInfo }) {
            process.Start();
            // Waits with no timeout, so Do blocks for as long as the setup runs.
            process.WaitForExit();
            exitCode = process.ExitCode;
          }
          // A rejected exit code is raised as an exception so it reaches the same logging and
          // InstallProcessError path as any other failure in this block.
          if (SuccessCodes != null && SuccessCodes.Count > 0 && !SuccessCodes.Contains(exitCode)) {
            throw new System.Exception(StringDecryptor.Get(413692047));
          }
        }
      } catch (System.Exception ex) {
        Logger.Write(StringDecryptor.Get(413692508) + Name + StringDecryptor.Get(413692580) + ex, ex);
        Processor.InstallProcessError(StringDecryptor.Get(413692134), ex.Message);
        return false;
      } finally {
        if (System.IO.Directory.Exists(tempDirectory)) {
          System.IO.Directory.Delete(tempDirectory, true);
        }
      }
      Processor.ReportProgress(StringDecryptor.Get(413693813), EndPercent, true);
      return true;
    }

    /// <summary>
    /// Nothing is rolled back; a framework installed by Do stays installed.
    /// </summary>
    public override void Undo() {
    }
  }
}
