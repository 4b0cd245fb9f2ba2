/*
 * Makes sure a given .NET Framework version is present and runs a bundled installer when it is
 * not. Define gets the installed versions from the registry through GetAllDotNetVersions and
 * compares them with VersionDotNet by exact string. If that version is missing, the embedded
 * resource named ResourceName is written into a temp folder and run with Parameters. Its exit code
 * is then checked against SuccessCodes and RebootCodes. The outcome is left in the inherited
 * flags. Once the try block is entered, the temp folder is deleted in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace InstInterface.Requirements
{
    public class DotNetFrameworkRequirement : ProductRequirement
    {
        #region .prop

        private string resourceName;
        /// <summary>
        /// Имя ресурса из сборки.
        /// </summary>
        public string ResourceName
        {
            get
            {
                return resourceName;
            }
            set
            {
                resourceName = value;
            }
        }

        /// <summary>
        /// Must equal one of the exact strings that GetAllDotNetVersions adds, such as
        /// ".NETFramework,Version=v4.5" or "v3.5". Any other spelling counts as not installed and
        /// starts the installer.
        /// </summary>
        private string versDotNet;
        /// <summary>
        /// Полное имя версии .NET framework.
        /// </summary>
        public string VersionDotNet
        {
            get
            {
                return versDotNet;
            }
            set
            {
                versDotNet = value;
            }
        }

        /// <summary>
        /// Passed unchanged as the installer's command-line arguments.
        /// </summary>
        private string parameters;
        public string Parameters
        {
            get
            {
                return parameters;
            }
            set
            {
                parameters = value;
            }
        }

        /// <summary>
        /// Коды завершений установки, при которых будет считаться, что Драйвер установлен, в иных случаях - дается предупреждение о неудачной установке.
        /// </summary>
        public List<int> SuccessCodes = null;

        /// <summary>
        /// Коды завершения установки, после которой необходимо перегрузить систему.
        /// По умолчанию DotNet Framework 4 - 1641, остальные 3010.
        /// </summary>
        public List<int> RebootCodes = null;

        public override string Name
        {
            get { return ".Net Framework"; }
        }

        #endregion

        #region Private

        /// <summary>
        /// Builds a list of labels for the installed frameworks from the NDP registry key. The
        /// labels do not share one format: v3.0 and v3.5 are added as their key paths, and the
        /// others in the ".NETFramework,Version=..." form. A missing NDP key gives an empty list.
        /// On any error the error is logged and the versions found so far are returned.
        /// </summary>
        public List<string> GetAllDotNetVersions()
        {
            var verslist = new List<string>();
            try
            {
                RegistryKey installedVersions = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP");
                if (installedVersions != null)
                {
                    RegistryKey netVersion = installedVersions.OpenSubKey("v2.0.50727");
                    // The cast assumes Install is a DWORD. A missing value reads as 0, so the later
                    // checks still run; a value of another kind throws into the catch below.
                    if (netVersion != null && (int)netVersion.GetValue("Install", 0) == 1)
                        verslist.Add(".NETFramework,Version=v2.0");

                    netVersion = installedVersions.OpenSubKey("v3.0\\Setup");
                    if (netVersion != null && (int)netVersion.GetValue("InstallSuccess", 0) == 1)
                        verslist.Add("v3.0\\Setup");

                    netVersion = installedVersions.OpenSubKey("v3.5");
                    if (netVersion != null && (int)netVersion.GetValue("Install", 0) == 1)
                        verslist.Add("v3.5");

                    // When v4\Full has Install set to 1, this adds ".NETFramework,Version=v4" here
                    // and ".NETFramework,Version=v4.0" below, so either spelling of VersionDotNet
                    // matches.
                    netVersion = installedVersions.OpenSubKey("v4\\Full");
                    if (netVersion != null && (int)netVersion.GetValue("Install", 0) == 1)
                        verslist.Add(".NETFramework,Version=v4");
                    {
                        // This block runs whatever the check above found. It reopens the same key,
                        // so the v4.0 label and the Release thresholds are evaluated on their own.
                        netVersion = installedVersions.OpenSubKey("v4\\Full");
                        if (netVersion != null)
                        {
                            if ((int)netVersion.GetValue("Install", 0) == 1)
                                verslist.Add(".NETFramework,Version=v4.0");

                            // Release is read with no default, so a missing value skips every
                            // label from 4.5 up. When the value is present, it is cast to int as a
                            // DWORD.
                            object value = netVersion.GetValue("Release");
                            if (value != null)
                            {
                                int releaseKey = (int)value;
                                // The thresholds are cumulative: every version whose minimum
                                // Release is reached gets added. For example, a Release of 394802
                                // adds v4.5 through v4.6.2 but not v4.7, because 394802 is below
                                // 460798.
                                if (releaseKey >= 378389)
                                    verslist.Add(".NETFramework,Version=v4.5");

                                if (releaseKey >= 378675)
                                    verslist.Add(".NETFramework,Version=v4.5.1");

                                if (releaseKey >= 379893)
                                    verslist.Add(".NETFramework,Version=v4.5.2");

                                if (releaseKey >= 393295)
                                    verslist.Add(".NETFramework,Version=v4.6");

                                if (releaseKey >= 394254)
                                    verslist.Add(".NETFramework,Version=v4.6.1");

                                if (releaseKey >= 394802)
                                    verslist.Add(".NETFramework,Version=v4.6.2");

                                if (releaseKey >= 460798)
                                    verslist.Add(".NETFramework,Version=v4.7");

                                if (releaseKey >= 461308)
                                    verslist.Add(".NETFramework,Version=v4.7.1");

                                if (releaseKey >= 461808)
                                    verslist.Add(".NETFramework,Version=v4.7.2");

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Ошибка при получении версий .NET: " + ex.ToString(), ex);
            }
            return verslist;
        }

        #endregion

        #region Public

        public override void Define()
        {
            #region no add software

            // With NoAddSoftware set, the check passes without reading the registry or touching
            // the temp folder.
            if (NoAddSoftware)
            {
                isAvailable = true;
                isWarning = false;
                BreakProccess = false;
                Logger.Write("Проверка пройдена " + Name + ". Соответствующие параметры установки NoAddSoftware отменяют проверку.");
                return;
            }

            #endregion

            #region temp directory

            // Uses a folder named "_reqireds" inside the temp directory, since GetTempPath ends
            // with a separator. The folder is created outside the try, so a failure here escapes
            // Define.
            string tempDir = string.Format(@"{0}_reqireds", Path.GetTempPath());
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }

            #endregion

            try
            {
                if (!GetAllDotNetVersions().Contains(VersionDotNet))
                {
                    #region copy to temp

                    // GetResource returns null when the resource cannot be loaded. WriteAllBytes
                    // then throws, which lands in the catch below.
                    byte[] content = ResourcesProvider.GetResource(ResourceName);

                    // ResourceName doubles as the file name, so it must be a valid file name.
                    string tempFilePath = string.Format(@"{0}\{1}", tempDir, ResourceName);
                    File.WriteAllBytes(tempFilePath, content);

                    #endregion

                    #region start setup

                    var processInfo = new ProcessStartInfo
                    {
                        FileName = tempFilePath,
                        Arguments = Parameters
                    };

                    int setupCode;
                    using (var setupProcess = new Process { StartInfo = processInfo })
                    {
                        setupProcess.Start();
                        // Waits for the installer to exit with no timeout. The exit code is read
                        // before the process object is disposed.
                        setupProcess.WaitForExit();
                        setupCode = setupProcess.ExitCode;
                    }
                    // A null or empty SuccessCodes accepts every exit code. For example, with
                    // SuccessCodes set to {0, 3010}, an exit code of 1603 fails the check and
                    // stops the installation.
                    if (SuccessCodes != null && SuccessCodes.Count > 0 && !SuccessCodes.Contains(setupCode))
                    {
                        isAvailable = false;
                        isWarning = true;
                        WarningText = "Ошибка установки .NET Framework! Попробуйте установить вручную.";
                        BreakProccess = true;
                        return;
                    }

                    // NeedReboot is reset first so that a value from an earlier Define call does
                    // not carry over. A null RebootCodes means no exit code asks for a reboot.
                    NeedReboot = false;
                    if (RebootCodes != null)
                    {
                        NeedReboot = RebootCodes.Contains(setupCode);
                    }

                    #endregion

                    // A reboot request is reported as a blocking failure even though setup
                    // succeeded, so the installation stops.
                    if (NeedReboot)
                    {
                        isAvailable = false;
                        isWarning = true;
                        WarningText = @"Установка .NET Framework завершилась идеально! Необходима перезагрузка для корректного определения требуемого программного обеспечения. 
Перезагрузите компьютер и продолжите установку.";
                        BreakProccess = true;
                    }
                    else
                    {
                        isAvailable = true;
                        isWarning = false;
                        BreakProccess = false;
                    }
                }
                else
                {
                    // Already installed: only IsAvailable is set, and IsWarning and BreakProccess
                    // keep whatever values they had.
                    isAvailable = true;
                    Logger.Write("Проверка требований [" + Name + " ] завершилась успешно: " + isAvailable);
                }
            }
            catch (Exception ex)
            {
                // Only the message is set here; IsAvailable and the other flags are not reset.
                Logger.Write("Проверка требований [" + Name + " ] завершилась ошибкой " + ex.ToString(), ex);
                WarningText = "Ошибка установки .NET Framework! Попробуйте установить вручную.";
            }
            finally
            {
                // A failed delete is logged rather than thrown, so cleanup never makes Define
                // throw.
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("Не удалось удалить временную папку «" + tempDir + "»" + ex.ToString(), ex);
                }
            }
        }

        #endregion

    }
}
