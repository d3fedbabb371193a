/*
 * Parses XML describing an item's externally stored files into a list of LfsFile entries plus an
 * UpdatePrimaryInformation flag, and picks out the primary file. Both LoadXml overloads, and the
 * constructors that call them, clear the list first, so loading replaces entries rather than
 * appending them. The string overload trims the text, parses it with external resolution turned
 * off, and hands the document to the XmlDocument overload. PrimaryFileIndex and PrimaryFile read
 * the parsed list, and reading them can mark the first entry primary when none is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Microsoft.MSIT.DownloadTracking {
    internal class LfsFileList : List<LfsFile> {
        public bool UpdatePrimaryInformation { get; set; }

        /// <summary>
        /// Prints the flag, then each file's dump followed by a dashed separator, so an empty list
        /// yields only the flag and one separator line.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append("UpdatePrimaryInformation: ");
            sb.AppendLine(this.UpdatePrimaryInformation.ToString());
            sb.AppendLine("----------------------------------------------");
            foreach (var file in this) {
                sb.Append(file.ToString());
                sb.AppendLine("----------------------------------------------");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the index of the first entry flagged primary, so when several are flagged the
        /// earliest wins. When none is flagged, the getter sets the first entry's IsPrimary to
        /// true, so reading it changes the list; an empty list gives -1. Example: flags false,false
        /// gives 0 and leaves entry 0 marked primary.
        /// </summary>
        public int PrimaryFileIndex {
            get {
                for (var i = 0; i < this.Count; i++) {
                    if (this[i].IsPrimary) {
                        return i;
                    }
                }
                //default is return zero
                if (this.Count > 0) {
                    this[0].IsPrimary = true;
                    return 0;
                } else {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Returns null only for an empty list, since PrimaryFileIndex otherwise yields an index
        /// within range.
        /// </summary>
        public LfsFile PrimaryFile {
            get {
                var index = this.PrimaryFileIndex;
                if (index < 0 || index >= this.Count) {
                    return null;
                } else {
                    return this[index];
                }
            }
        }

        public LfsFileList() {

        }

        public LfsFileList(string Xml) {
            this.LoadXml(Xml);
        }

        public LfsFileList(XmlDocument Xml) {
            this.LoadXml(Xml);
        }

        /// <summary>
        /// Null, empty or whitespace-only text leaves the list empty and UpdatePrimaryInformation
        /// at its previous value. Malformed XML throws from XmlDocument.LoadXml after the list has
        /// already been cleared.
        /// </summary>
        public void LoadXml(string Xml) {
            this.Clear();
            if (string.IsNullOrEmpty(Xml)) {
                return;
            }
            Xml = Xml.Trim();
            if (string.IsNullOrEmpty(Xml)) {
                return;
            }
            var doc = new XmlDocument();
            // A null XmlResolver stops the parser from fetching external DTDs or entities while
            // loading.
            doc.XmlResolver = null;
            doc.LoadXml(Xml);

            this.LoadXml(doc);
        }

        public void LoadXml(XmlDocument Xml) {
            this.Clear();
            if (Xml == null) {
                return;
            }
            LfsFile file;
            // Walks only the path ExternalFilesMetadata, then Files, then its children, matching
            // element names case-insensitively; elements anywhere else are ignored.
            foreach (XmlNode metadataNode in Xml.ChildNodes) {
                if (string.Equals(metadataNode.Name, "ExternalFilesMetadata", StringComparison.InvariantCultureIgnoreCase)) {
                    foreach (XmlNode metadataChildNode in metadataNode.ChildNodes) {
                        if (string.Equals(metadataChildNode.Name, "Files", StringComparison.InvariantCultureIgnoreCase)) {
                            // Every child node of Files becomes an entry, even one not named
                            // ExternalFileInfo. Such an entry keeps default flags but still reads
                            // any matching child elements.
                            foreach (XmlNode ExternalFileInfoNode in metadataChildNode.ChildNodes) {
                                file = new LfsFile();

                                //parse ExternalFileInfo and its attributes
                                if (string.Equals(ExternalFileInfoNode.Name, "ExternalFileInfo", StringComparison.InvariantCultureIgnoreCase)) {
                                    foreach (XmlAttribute attribute in ExternalFileInfoNode.Attributes) {
                                        if (string.Equals(attribute.Name, "IsPrimary", StringComparison.InvariantCultureIgnoreCase)) {
                                            var b = false;
                                            // A value that bool.TryParse rejects, such as "yes",
                                            // leaves the flag false; "TRUE" and "true" both parse
                                            // as true.
                                            bool.TryParse(attribute.Value, out b);
                                            file.IsPrimary = b;
                                        } else if (string.Equals(attribute.Name, "IsInLocalFileStore", StringComparison.InvariantCultureIgnoreCase)) {
                                            var b = false;
                                            bool.TryParse(attribute.Value, out b);
                                            file.IsInLocalFileStore = b;
                                        }
                                    }
                                }

                                //Load the rest of the ExternalFileInfo fields
                                foreach (XmlNode ExternalFileInfoSubNode in ExternalFileInfoNode.ChildNodes) {
                                    if (string.Equals(ExternalFileInfoSubNode.Name, "FileName", StringComparison.InvariantCultureIgnoreCase)) {
                                        file.FileName = ExternalFileInfoSubNode.InnerText;
                                    } else if (string.Equals(ExternalFileInfoSubNode.Name, "ServerPath", StringComparison.InvariantCultureIgnoreCase)) {
                                        file.ServerPath = ExternalFileInfoSubNode.InnerText;
                                    } else if (string.Equals(ExternalFileInfoSubNode.Name, "ClientPath", StringComparison.InvariantCultureIgnoreCase)) {
                                        file.ClientPath = ExternalFileInfoSubNode.InnerText;
                                    } else if (string.Equals(ExternalFileInfoSubNode.Name, "ClientLink", StringComparison.InvariantCultureIgnoreCase)) {
                                        file.ClientLink = ExternalFileInfoSubNode.InnerText;
                                    }

                                }
                                this.Add(file);
                            }

                        } else if (string.Equals(metadataChildNode.Name, "UpdatePrimaryInformation", StringComparison.InvariantCultureIgnoreCase)) {
                            var b = false;
                            bool.TryParse(metadataChildNode.InnerText, out b);
                            this.UpdatePrimaryInformation = b;
                        }
                    }
                }
            }
        }
    }
}
