/*
 * Exposes a web part's id as a read-only string.
 */
namespace Microsoft.MSIT.RatingsCore.WebParts
{
    public interface IWebPartConnection
    {
        string WebPartId
        {
            get;
        }
    }
}
