/*
 * Composite of account decorators. AddUserAttributes passes the same attribute bag and lobUserId
 * to each decorator in Decorators, in list order, and does nothing when the list is empty. The
 * Properties dictionary is exposed, but AddUserAttributes neither reads nor writes it.
 */
using System.Collections.Generic;

namespace Microsoft.MSIT.Ratings.Store
{
    /// <summary>
    /// Entry class to allow for any number of decorator objects to add to the
    /// collection of user properties.
    /// </summary>
    public class PropertyProvider : IDecorateAccount
    {
        private List<IDecorateAccount> _decorators;
        private Dictionary<string,string> _properties = new Dictionary<string,string>();
        
        public PropertyProvider()
        {
            _decorators = new List<IDecorateAccount>();
        }

        #region Accessors and mutators

        /// <summary>
        /// Callers register decorators by adding them to this list.
        /// </summary>
        public IList<IDecorateAccount> Decorators
        {
            get { return _decorators; }
        }

        public IDictionary<string,string> Properties
        {
            get { return _properties; }
        }
        #endregion

        public void AddUserAttributes(IDictionary<string,string> attributeBag, string lobUserId)
        {
            foreach (IDecorateAccount decorator in _decorators)
            {
                decorator.AddUserAttributes(attributeBag, lobUserId);
            }
        }
    }
}
