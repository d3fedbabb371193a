/*
 * Serves skin markup. A GET appends the request's path extension to GlobalConstants.SkinsPath and
 * returns the fetched text in CDATA inside <Skin><html>. The other helpers load a skin as a
 * control and render it, optionally escaped.
 */
using System.Web;
using System.Web.UI;
using Microsoft.MSIT.Ratings.Business;

namespace Microsoft.MSIT.RatingsCore.WebService
{
    public class EntitySkins : Entity
    {
        public EntitySkins(HttpContext context)
            : base(context)
        {
        }

        protected override string ProcessGetRequest()
        {
            // The extension is appended exactly as received, including its leading slash.
            string skinPath = GlobalConstants.SkinsPath + _extension;

            return GetRatingControlXml(skinPath);
        }


        /// <summary>
        /// Process an individual control
        /// </summary>
        /// <returns></returns>
        public static string GetRatingControlXml(string skinPath)
        {
            string controlTransferStructure = "<Skin><html><![CDATA[";
            controlTransferStructure += RatingsFieldHelper.GetWebResponse(skinPath);
            controlTransferStructure += "]]></html></Skin>";

            return controlTransferStructure;
        }

        public static string GetRatingControlEscaped(string skinPath)
        {
            // The rendered HTML is passed through JScript escape, which encodes characters such as
            // spaces, quotes and angle brackets as %XX sequences.
            return
                Microsoft.JScript.GlobalObject.escape(
                    GetRatingControl(skinPath)
                );
        }

        public static string GetRatingControl(string skinPath)
        {
            System.Web.UI.Control skinControl = RatingsFieldHelper.LoadControl(skinPath);

            return RatingsFieldHelper.GetRenderedControl(skinControl);
        }
    }
}
