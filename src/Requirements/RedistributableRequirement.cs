/*
 * Installs a bundled redistributable component and checks its exit code. Define skips the work
 * when NoAddSoftware is set, or when the component is x64-only and the OS is reported as not
 * 64-bit. Otherwise it writes the installer into a temp folder and runs it with Parameters, then
 * judges the exit code against SuccessCodes. The static ResourcesFromArchive decides whether the
 * installer comes straight from the assembly resources or out of a zip resource. Failures set a
 * blocking warning with Link as the external link, and the finally block logs the flags and
 * deletes the temp folder.
 */
using InstInterface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace InstInterface.Requirements
{
    public partial class RedistributableRequirement : ProductRequirement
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

        private string version;
        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }

        private bool onlyForx64;
        public bool OnlyForx64
        {
            get
            {
                return onlyForx64;
            }
            set
            {
                onlyForx64 = value;
            }
        }

        private string link;
        public string Link
        {
            get
            {
                return link;
            }
            set
            {
                link = value;
            }
        }

        /// <summary>
        /// Коды завершений установки, при которых будет считаться, что Драйвер установлен, в иных случаях - дается предупреждение о неудачной установке.
        /// </summary>
        public List<int> SuccessCodes = null;

        /// <summary>
        /// It is static, so one setting covers every instance; Define reads it, so it must be set
        /// before Define runs.
        /// </summary>
        private static bool resourcesFromArchive = false;

        public static bool ResourcesFromArchive
        {
            get { return resourcesFromArchive; }
            set { resourcesFromArchive = value; }
        }

        /// <summary>
        /// The base class compares by Name, so two instances with the same Version are equal even
        /// if their resources differ.
        /// </summary>
        public override string Name
        {
            get { return string.Format("{0} компонент", Version); }
        }

        #endregion

        #region DllImports

        private static partial class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            static extern IntPtr GetCurrentProcess();

            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            static extern IntPtr GetModuleHandle(string moduleName);

            [System.Runtime.InteropServices.DllImport("kernel32")]
            static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            static extern bool IsWow64Process(IntPtr hProcess,
                [System.Runtime.InteropServices.Out] out bool lpSystemInfo);
        }

        #endregion

        #region Public

        public override void Define()
        {
            #region no add software

            if (NoAddSoftware)
            {
                isAvailable = true;
                isWarning = false;
                BreakProccess = false;
                Logger.Write("Проверка пройдена " + Name + ". Соответствующие параметры установки NoAddSoftware отменяют проверку.");
                return;
            }

            #endregion

            #region no 64 bit os

            // An x64-only component on an OS that is not 64-bit counts as met, and nothing is
            // installed.
            if (OnlyForx64 && !NativeMethods.Is64BitOperatingSystem())
            {
                isAvailable = true;
                isWarning = false;
                BreakProccess = false;
                Logger.Write("Проверка пройдена " + Name + ". Операционная система 32-х битная.");
                return;
            }

            #endregion

            #region temp directory

            string tempDir = string.Format(@"{0}_reqireds", Path.GetTempPath());
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            string tempFilePath = string.Empty;

            #endregion

            // Declared outside the try so that the finally log can show it. It stays 0 when the
            // installer never ran.
            int setupCode = 0;

            try
            {
                #region copy to temp

                byte[] content = null;
                // Direct mode: ResourceName is both the resource key and the temp file name.
                if (!ResourcesFromArchive)
                {
                    content = ResourcesProvider.GetResource(ResourceName);
                    tempFilePath = string.Format(@"{0}\{1}", tempDir, ResourceName); 
                    File.WriteAllBytes(tempFilePath, content);
                }
                else
                {
                    // Archive mode: ResourceName is a backslash path whose first part names the
                    // zip resource and whose last part names the entry. For example,
                    // "pack\sub\setup.exe" loads the resource "pack" and extracts the first entry
                    // named "setup.exe". The middle parts and the folders inside the zip are
                    // ignored.
                    string[] path = ResourceName.Split(new char[] { '\\' });
                    content = ResourcesProvider.GetResource(path[0]);
                    ZipArchiveEntry entry = null;
                    using (MemoryStream ms = new MemoryStream(content))
                    {
                        using (ZipArchive arhive = new ZipArchive(ms, ZipArchiveMode.Read))
                        {
                            foreach (var arhEntry in arhive.Entries)
	                        {
                                // If no entry matches, entry stays null. The next line then throws
                                // into the catch, and the check fails.
                                if(arhEntry.Name == path[path.Length-1])
                                {
                                    entry = arhEntry;
                                    break;
                                }
	                        }
                            // The file is written to the temp folder under the name it was matched by.
                            tempFilePath = string.Format(@"{0}\{1}", tempDir, entry.Name);
                            using (var output = File.Create(tempFilePath))
                            using (var input = entry.Open())
                            {
                                input.CopyTo(output);
                            }
                        }
                    }
                }

                #endregion
                #region start setup

                var processInfo = new ProcessStartInfo
                {
                    FileName = tempFilePath,
                    Arguments = Parameters,
                };

                using (var setupProcess = new Process { StartInfo = processInfo })
                {
                    setupProcess.Start();
                    setupProcess.WaitForExit();
                    setupCode = setupProcess.ExitCode;
                }
                // As in the .NET check, a null or empty SuccessCodes accepts any exit code. No
                // reboot codes are handled here.
                if (SuccessCodes != null && SuccessCodes.Count > 0 && !SuccessCodes.Contains(setupCode))
                {
                    isAvailable = false;
                    isWarning = true;
                    BreakProccess = true;
                    WarningText = string.Format("Ошибка при установке {0} компонента! Попробуйте установить вручную.", Version);
                    ExternalLink = Link;
                    return;
                }

                // IsWarning and BreakProccess are not cleared on success, so they keep their
                // earlier values.
                isAvailable = true;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception stops the installation, and IsAvailable is left as it was.
                BreakProccess = true;
                Logger.Write("Проверка требований [" + Name + " ] завершилась ошибкой " + ex.ToString(), ex);
                WarningText = string.Format("Ошибка при установке {0} компонента! Попробуйте установить вручную.", Version);
                ExternalLink = Link;
                return;
            }
            finally
            {
                // Runs on every path that entered the try, early returns included, so each of
                // those outcomes is logged with its exit code.
                Logger.Write("Проверка требований [" + Name + " ] завершилась " + string.Format("isAvailable - {0}, isWarning - {1}, BreakProccess - {2}, CodeExit - {3} .",
                                        isAvailable, isWarning, BreakProccess, setupCode));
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
