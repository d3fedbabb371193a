/*
 * Stores the column's two download counts as a two-part multi-column value, with the total at
 * position 0 and the unique count at position 1, and exposes them through integer accessors over
 * those strings.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.MSIT.DownloadTracking {
  public class DownloadTrackingFieldValue : SPFieldMultiColumnValue {
    private const int numberOfFields = 2;

    public DownloadTrackingFieldValue() : base(numberOfFields) {
    }
    
    public DownloadTrackingFieldValue(string value) : base(value) {
    }

    /// <summary>
    /// Copies each slot of another multi-column value as a string, keeping its count and its nulls.
    /// </summary>
    public DownloadTrackingFieldValue(SPFieldMultiColumnValue upgradeMe)
      : base(upgradeMe.Count) {

        for (int i = 0; i < upgradeMe.Count; ++i) {

          if (upgradeMe[i] == null)
            base[i] = null;
          else
            base[i] = upgradeMe[i].ToString();
        }
    }

    /// <summary>
    /// Null, blank or non-numeric text reads as 0. Surrounding spaces are trimmed, so " 12 " reads
    /// as 12.
    /// </summary>
    public int TotalDownloads {
      get {
        var val = this[0];
        if (val == null)
          return 0;
        val = val.Trim();
        var returnVal = 0;
        int.TryParse(val, out returnVal);
        return returnVal;
      }
      set {
        this[0] = value.ToString();
      }
    }

    /// <summary>
    /// Applies the same parsing rules as TotalDownloads, to position 1.
    /// </summary>
    public int TotalUniqueDownloads {
      get {
        var val = this[1];
        if (val == null)
          return 0;
        val = val.Trim();
        var returnVal = 0;
        int.TryParse(val, out returnVal);
        return returnVal;
      }
      set {
        this[1] = value.ToString();
      }
    }
  }
}
