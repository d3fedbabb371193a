using System.Collections.Generic;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// A mechanism that allows for customized algorithm for determining a LOB
    /// User's attributes, such as their name, and work information.
    /// </summary>
    public interface IDecorateAccount
    {
        /// <summary>
        /// Gets the decorator chain.
        /// </summary>
        /// <value>The decorator chain.</value>
        IList<IDecorateAccount> Decorators { get; }

        /// <summary>
        /// Gets the property values.
        /// </summary>
        /// <value>The properties.</value>
        IDictionary<string, string> Properties { get; }


        /// <summary>
        /// Adds the user attributes.
        /// </summary>
        /// <param name="attributeBag">The attribute bag.</param>
        /// <param name="lobUserId">The domain user id.</param>
        void AddUserAttributes(IDictionary<string, string> attributeBag, string lobUserId);
    }
}
