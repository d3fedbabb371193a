/*
 * Defines the download-count column type: it hides itself from new and edit forms, renders through
 * DownloadTrackingFieldControl, and reports DownloadTrackingFieldValue as its value type.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.MSIT.DownloadTracking {
  public class DownloadTrackingField : SPFieldMultiColumn {
    public DownloadTrackingField(SPFieldCollection fields, string fieldName) : base(fields, fieldName) {
      this.ShowInEditForm = false;
      this.ShowInNewForm = false;
    }
    public DownloadTrackingField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) {
      this.ShowInEditForm = false;
      this.ShowInNewForm = false;
    }

    /// <summary>
    /// Sets the hidden-form flags again on each access, then returns a new control whose ID is the
    /// field's static name.
    /// </summary>
    public override BaseFieldControl FieldRenderingControl {
      get {
        this.ShowInEditForm = false;
        this.ShowInNewForm = false;

        BaseFieldControl fieldControl = new DownloadTrackingFieldControl();

        fieldControl.ID = this.StaticName;

        return fieldControl;
      }
    }

    public override Type FieldValueType {
      get {
        return typeof(DownloadTrackingFieldValue);
      }
    }


  }
}
