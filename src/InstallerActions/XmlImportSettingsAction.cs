using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace InstInterface.InstallerActions
{
    /// <summary>
    /// For each import entry, finds the one matching source file and the one matching target file.
    /// It then copies either the whole file or the chosen node texts and attributes into the
    /// target.
    /// </summary>
    public class XmlImportSettingsAction : InstallerAction
    {
        private readonly List<XmlImportSettingsAction.XmlImportConf> importList =
            new List<XmlImportSettingsAction.XmlImportConf>();

        private List<FileSystemInfo> sourceFiles;
        private List<FileSystemInfo> targetFiles;

        public XmlImportSettingsAction()
          : base()
        {
        }

        public List<XmlImportSettingsAction.XmlImportConf> ImportList => this.importList;

        public List<FileSystemInfo> SourceFiles
        {
            get
            {
                return this.sourceFiles;
            }
            set
            {
                this.sourceFiles = value;
            }
        }

        public List<FileSystemInfo> TargetFiles
        {
            get
            {
                return this.targetFiles;
            }
            set
            {
                this.targetFiles = value;
            }
        }

        public override string Name
        {
            get
            {
                return "ImportXmlSettingsAct";
            }
        }

        public override bool Do()
        {
            foreach (XmlImportSettingsAction.XmlImportConf import in this.importList)
            {
                // Forward slashes become the system's separator so the search matches full paths.
                // For example, "conf/app.xml" matches "...\conf\app.xml" on Windows.
                string str = import.ConfigSearch.Replace('/', Path.DirectorySeparatorChar);
                // Matching is by path suffix, so "app.xml" also matches "myapp.xml". Only FileInfo
                // entries count.
                List<FileSystemInfo> list1 = this.SourceFiles.FindAll(f => f.GetType() == typeof(FileInfo) && f.FullName.EndsWith(str));
                // With no source file, the entry is skipped with a warning.
                if (list1.Count == 0)
                {
                    Logger.Write(string.Format("XmlImportWarnNoSourceFile", str),
                        Logger.MessageStatus.Warning);
                }
                else
                {
                    // More than one match throws and ends the whole Do. Targets already changed by
                    // earlier entries stay changed.
                    if (list1.Count >= 2)
                        throw new ArgumentException(string.Format("XmlImportErrMoreOneSourceFile", str));
                    FileSystemInfo fileSystemInfo1 = list1[0];
                    List<FileSystemInfo> list2 = this.TargetFiles.FindAll(f => f.GetType() == typeof(FileInfo) && f.FullName.EndsWith(str));
                    if (list2.Count == 0)
                    {
                        Logger.Write(string.Format("XmlImportWarnNoTargetFile", str),
                            Logger.MessageStatus.Warning);
                    }
                    else
                    {
                        if (list2.Count >= 2)
                            throw new ArgumentException(string.Format("XmlImportErrMoreOneTargetFile", str));
                        FileSystemInfo fileSystemInfo2 = list2[0];
                        // With no parameters, the source file overwrites the target. A copy
                        // failure is only logged.
                        if (import.ParamsList == null || import.ParamsList.Count == 0)
                        {
                            try
                            {
                                File.Copy(fileSystemInfo1.FullName, fileSystemInfo2.FullName, true);
                                Logger.Write(string.Format("ArgInfo1Arg1XmlImport",
                                    fileSystemInfo1.FullName, fileSystemInfo2.FullName));
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("ArgInfoArgEntireXmlFileCopyError" + ex, ex);
                            }
                        }
                        else
                        {
                            XmlDocument xmlDocument1 = new XmlDocument();
                            XmlDocument xmlDocument2 = new XmlDocument();
                            // A null resolver keeps the loader from fetching external DTDs or
                            // entities.
                            xmlDocument1.XmlResolver = null;
                            xmlDocument2.XmlResolver = null;
                            try
                            {
                                // Each file's encoding is detected on its own, so the source and
                                // target may differ.
                                using (StreamReader streamReader = new StreamReader(fileSystemInfo1.FullName,
                                           Utils.DetectEncodingUtf8OrAnsi(fileSystemInfo1.FullName)))
                                    xmlDocument1.Load(streamReader);
                                using (StreamReader streamReader = new StreamReader(fileSystemInfo2.FullName,
                                           Utils.DetectEncodingUtf8OrAnsi(fileSystemInfo2.FullName)))
                                    xmlDocument2.Load(streamReader);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("ErrXmlImportCouldntReadAnyFile" + ex, ex);
                                // If either file cannot be loaded, this entry is skipped and its
                                // target is left untouched.
                                continue;
                            }
                            foreach (XmlImportSettingsAction.ParamSearch paras in import.ParamsList)
                            {
                                try
                                {
                                    // The same XPath is used on both documents. A node or
                                    // attribute missing on either side throws, is logged, and the
                                    // remaining parameters still run.
                                    XmlNode xmlNode1 = xmlDocument1.SelectSingleNode(paras.NodeSearch);
                                    XmlNode xmlNode2 = xmlDocument2.SelectSingleNode(paras.NodeSearch);
                                    if (string.IsNullOrEmpty(paras.AttributeName))
                                    {
                                        // Setting InnerText replaces all of the target node's
                                        // children with a single text node.
                                        xmlNode2.InnerText = xmlNode1.InnerText;
                                        Logger.Write(string.Format("InfoXmlImportNodeCopied",
                                            fileSystemInfo1.FullName, fileSystemInfo2.FullName,
                                            paras.NodeSearch, xmlNode2.InnerText));
                                    }
                                    else
                                    {
                                        xmlNode2.Attributes[paras.AttributeName].Value =
                                            xmlNode1.Attributes[paras.AttributeName].Value;
                                        Logger.Write(string.Format("InfoXmlImportAttributeCopied",
                                            fileSystemInfo1.FullName, fileSystemInfo2.FullName,
                                            paras.NodeSearch, paras.AttributeName,
                                            xmlNode2.Attributes[paras.AttributeName].Value));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Write("ErrArgArgXmlImportEntityCopyError" + ex,
                                        ex);
                                }
                            }
                            // The target is saved once, after all parameters, even if every copy
                            // failed. Save uses the encoding in the document's declaration, or
                            // UTF-8 when there is none.
                            xmlDocument2.Save(fileSystemInfo2.FullName);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Undo does nothing, so changed target files are not restored.
        /// </summary>
        public override void Undo()
        {
        }

        /// <summary>
        /// An XPath to one node, plus an optional attribute name. Without an attribute, the node's
        /// text is copied.
        /// </summary>
        public struct ParamSearch
        {
            private string nodeSearch;
            private string attributeName;

            public ParamSearch(string nodeSearch)
              : this()
            {
                this.NodeSearch = nodeSearch;
            }

            public ParamSearch(string nodeSearch, string attributeName)
              : this()
            {
                this.NodeSearch = nodeSearch;
                this.AttributeName = attributeName;
            }

            public string NodeSearch
            {
                get
                {
                    return this.nodeSearch;
                }
                set
                {
                    this.nodeSearch = value;
                }
            }

            public string AttributeName
            {
                get
                {
                    return this.attributeName;
                }
                set
                {
                    this.attributeName = value;
                }
            }
        }

        /// <summary>
        /// One file to import: a path suffix to match, plus the values to copy. An empty list
        /// copies the whole file.
        /// </summary>
        public class XmlImportConf
        {
            private readonly List<XmlImportSettingsAction.ParamSearch> paramsList =
                new List<XmlImportSettingsAction.ParamSearch>();

            private string configSearch;

            public XmlImportConf()
            {
            }

            public string ConfigSearch
            {
                get
                {
                    return this.configSearch;
                }
                set
                {
                    this.configSearch = value;
                }
            }

            public List<XmlImportSettingsAction.ParamSearch> ParamsList => this.paramsList;
        }
    }
}
