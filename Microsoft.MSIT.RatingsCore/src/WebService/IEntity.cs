/*
 * Declares Process, which returns the response text for one request.
 */
namespace Microsoft.MSIT.RatingsCore.WebService
{
    public interface IEntity
    {
        string Process();
    }
}
