/*
 * Holds one externally stored file's details as filled in by LfsFileList's XML parsing, and
 * formats them as a labelled text dump with one field per line.
 */
using System.Linq;
using System.Text;

namespace Microsoft.MSIT.DownloadTracking {
    internal class LfsFile {
        public string FileName { get; set; }
        public string ServerPath { get; set; }
        public string ClientPath { get; set; }
        public string ClientLink { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsInLocalFileStore { get; set; }

        /// <summary>
        /// Writes each property as a "Label: value" line. A null string leaves only the label on
        /// its line, and booleans print as True or False.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append("FileName: ");
            sb.AppendLine(this.FileName);
            sb.Append("IsPrimary: ");
            sb.AppendLine(this.IsPrimary.ToString());
            sb.Append("IsInLocalFileStore: ");
            sb.AppendLine(this.IsInLocalFileStore.ToString());
            sb.Append("ServerPath: ");
            sb.AppendLine(this.ServerPath);
            sb.Append("ClientPath: ");
            sb.AppendLine(this.ClientPath);
            sb.Append("ClientLink: ");
            sb.AppendLine(this.ClientLink);

            return sb.ToString();
        }
    }
}
