/*
 * Copies settings from one set of XML files into another. Each XmlImportConf names a file by path
 * suffix, and Do finds exactly one matching source file and one matching target file. It then
 * either copies the whole source over the target or, for each ParamSearch, copies one node's text
 * or one attribute's value found by the same XPath in both documents, and saves the target. A
 * missing file gives a warning, a failed read or a failed single copy is logged and skipped, and
 * more than one match aborts Do with an exception. Undo does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace InstInterface.InstallerActions
{
    public class XmlImportSettingsAction : InstallerAction
    {
        /// <summary>
        /// Callers fill this list through ImportList before Do; the list reference itself never
        /// changes.
        /// </summary>
        private readonly List<XmlImportSettingsAction.XmlImportConf> importList =
            new List<XmlImportSettingsAction.XmlImportConf>();

        /// <summary>
        /// SourceFiles must be set when ImportList is not empty, and TargetFiles once a source file
        /// matches, because Do searches them without a null check.
        /// </summary>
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
                string search = import.ConfigSearch.Replace('/', Path.DirectorySeparatorChar);
                // Only FileInfo entries count, and matching is a plain suffix test on the full
                // path.
                List<FileSystemInfo> sourceMatches = this.SourceFiles.FindAll(f => f.GetType() == typeof(FileInfo) && f.FullName.EndsWith(search));
                if (sourceMatches.Count == 0)
                {
                    Logger.Write(string.Format("XmlImportWarnNoSourceFile", search),
                        Logger.MessageStatus.Warning);
                }
                else
                {
                    // The exception leaves Do, so later imports do not run, while targets already
                    // saved for earlier imports keep their changes.
                    if (sourceMatches.Count >= 2)
                        throw new ArgumentException(string.Format("XmlImportErrMoreOneSourceFile", search));
                    FileSystemInfo sourceFile = sourceMatches[0];
                    List<FileSystemInfo> targetMatches = this.TargetFiles.FindAll(f => f.GetType() == typeof(FileInfo) && f.FullName.EndsWith(search));
                    if (targetMatches.Count == 0)
                    {
                        Logger.Write(string.Format("XmlImportWarnNoTargetFile", search),
                            Logger.MessageStatus.Warning);
                    }
                    else
                    {
                        if (targetMatches.Count >= 2)
                            throw new ArgumentException(string.Format("XmlImportErrMoreOneTargetFile", search));
                        FileSystemInfo targetFile = targetMatches[0];
                        // With no parameters the whole file is copied over the target. A copy
                        // failure is logged and the loop moves on.
                        if (import.ParamsList == null || import.ParamsList.Count == 0)
                        {
                            try
                            {
                                File.Copy(sourceFile.FullName, targetFile.FullName, true);
                                Logger.Write(string.Format("ArgInfo1Arg1XmlImport",
                                    sourceFile.FullName, targetFile.FullName));
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("ArgInfoArgEntireXmlFileCopyError" + ex, ex);
                            }
                        }
                        else
                        {
                            XmlDocument sourceDocument = new XmlDocument();
                            XmlDocument targetDocument = new XmlDocument();
                            // With no resolver set, loading does not fetch external DTDs or
                            // entities.
                            sourceDocument.XmlResolver = null;
                            targetDocument.XmlResolver = null;
                            try
                            {
                                // Each file is read with the encoding
                                // Utils.DetectEncodingUtf8OrAnsi picks for it. If either load
                                // fails, this import is skipped and the target is not touched.
                                using (StreamReader streamReader = new StreamReader(sourceFile.FullName,
                                           Utils.DetectEncodingUtf8OrAnsi(sourceFile.FullName)))
                                    sourceDocument.Load(streamReader);
                                using (StreamReader streamReader = new StreamReader(targetFile.FullName,
                                           Utils.DetectEncodingUtf8OrAnsi(targetFile.FullName)))
                                    targetDocument.Load(streamReader);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("ErrXmlImportCouldntReadAnyFile" + ex, ex);
                                continue;
                            }
                            foreach (XmlImportSettingsAction.ParamSearch paras in import.ParamsList)
                            {
                                try
                                {
                                    // The same XPath is run on both documents. A node missing on
                                    // either side yields null, and the resulting exception is
                                    // logged for this parameter only.
                                    XmlNode sourceNode = sourceDocument.SelectSingleNode(paras.NodeSearch);
                                    XmlNode targetNode = targetDocument.SelectSingleNode(paras.NodeSearch);
                                    // An empty attribute name copies the node's inner text, which
                                    // replaces any child elements of the target node. Otherwise
                                    // only the named attribute's value is copied, and that
                                    // attribute must already exist on both nodes.
                                    if (string.IsNullOrEmpty(paras.AttributeName))
                                    {
                                        targetNode.InnerText = sourceNode.InnerText;
                                        Logger.Write(string.Format("InfoXmlImportNodeCopied",
                                            sourceFile.FullName, targetFile.FullName,
                                            paras.NodeSearch, targetNode.InnerText));
                                    }
                                    else
                                    {
                                        targetNode.Attributes[paras.AttributeName].Value =
                                            sourceNode.Attributes[paras.AttributeName].Value;
                                        Logger.Write(string.Format("InfoXmlImportAttributeCopied",
                                            sourceFile.FullName, targetFile.FullName,
                                            paras.NodeSearch, paras.AttributeName,
                                            targetNode.Attributes[paras.AttributeName].Value));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Write("ErrArgArgXmlImportEntityCopyError" + ex,
                                        ex);
                                }
                            }
                            // The target is saved after all parameters, even if every copy failed,
                            // so it is always rewritten from the parsed document.
                            targetDocument.Save(targetFile.FullName);
                        }
                    }
                }
            }
            return true;
        }

        public override void Undo()
        {
        }

        /// <summary>
        /// Describes one value to carry over. NodeSearch is an XPath run against both documents,
        /// and AttributeName, when set, limits the copy to that attribute.
        /// </summary>
        public struct ParamSearch
        {
            private string nodeSearch;
            private string attributeName;

            /// <summary>
            /// Chaining to this() clears both fields first, which a struct constructor must do
            /// before it assigns through properties. The one-argument form leaves AttributeName
            /// null, which selects a text copy.
            /// </summary>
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
        /// Describes one file to import. ConfigSearch is a path suffix written with forward
        /// slashes, and ParamsList, filled by the caller, picks the values; an empty list means the
        /// whole file is copied.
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
