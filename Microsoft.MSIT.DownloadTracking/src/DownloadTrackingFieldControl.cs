/*
 * Displays the two download counts as read-only HTML text inside a SharePoint field control. The
 * Value setter fills two private counters from whatever value is assigned and redraws, and OnLoad
 * redraws again. The Value getter builds a new value from the counters, so the counts pass through
 * the control without being editable.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.MSIT.DownloadTracking {
  public class DownloadTrackingFieldControl : BaseFieldControl {

    private int TotalDownloads;
    private int TotalUniqueDownloads;

    public DownloadTrackingFieldControl() {
      TotalDownloads = 0;
      TotalUniqueDownloads = 0;
    }

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);

      DoRender();
    }

    /// <summary>
    /// Clears existing children first, so repeated calls from OnLoad and the Value setter do not
    /// duplicate the text.
    /// </summary>
    private void DoRender() {
      this.Controls.Clear();
      this.WriteLiteral("<strong>Total Downloads:</strong> " + TotalDownloads.ToString());
      this.WriteLiteral("<br />");
      this.WriteLiteral("<strong>Unique Downloads:</strong> " + TotalUniqueDownloads.ToString());
    }

    private void WriteLiteral(string text) {
      var l = new Literal();
      // Each literal gets a new GUID as its ID, so IDs differ between calls and between requests.
      l.ID = Guid.NewGuid().ToString();
      l.Text = text;

      this.Controls.Add(l);
    }

    public override object Value {
      get {
        return new DownloadTrackingFieldValue() { TotalDownloads = TotalDownloads, TotalUniqueDownloads = TotalUniqueDownloads };
      }

      set {
        if (value == null) {
          TotalDownloads = 0;
          TotalUniqueDownloads = 0;
        } else {
          DownloadTrackingFieldValue val = null;
          // Only the exact type is used directly. Anything else, including a subclass, is
          // converted to its string form and parsed, and parts that do not parse read as 0.
          if (value.GetType() == typeof(DownloadTrackingFieldValue)) {
            val = value as DownloadTrackingFieldValue;
            TotalDownloads = val.TotalDownloads;
            TotalUniqueDownloads = val.TotalUniqueDownloads;

          } else {
            val = new DownloadTrackingFieldValue(value.ToString());
            TotalDownloads = val.TotalDownloads;
            TotalUniqueDownloads = val.TotalUniqueDownloads;
          }
        }
        DoRender();
      }
    }



  }
}
