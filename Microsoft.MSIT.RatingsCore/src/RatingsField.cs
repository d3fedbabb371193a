using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;


namespace Microsoft.MSIT.RatingsCore
{
    /// <summary>
    /// Extended SPField that helps render out a hidden field that contains the item's rating.
    /// </summary>
    [SharePointPermissionAttribute(SecurityAction.LinkDemand, ObjectModel = true)]
    [SharePointPermissionAttribute(SecurityAction.InheritanceDemand, ObjectModel = true)]
    public class RatingsField : SPFieldText
    {
        #region Constructors
        public RatingsField(SPFieldCollection fields, string fieldName): base(fields, fieldName) { }

        public RatingsField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
        #endregion

        /// <summary>
        /// Overrides the 'FieldRenderingControl' property of SPField instance.  Return the extended BaseFieldControl in order
        /// to assign dynamic values.
        /// </summary>
        public override BaseFieldControl FieldRenderingControl
        {
             get
             {
                 RatingsFieldControl fieldControl = new RatingsFieldControl(this);
                 fieldControl.FieldName = InternalName;
                 return fieldControl;
             }
        }
    }
}
