/*
 * Maps a resource name from the request to the Entity subclass that handles it. The match is exact
 * and case-sensitive, so "Config" would not select EntityConfigs.
 */
namespace Microsoft.MSIT.RatingsCore.WebService
{
    using System.Web;
    /// <summary>
    /// Factory method pattern.  
    /// </summary>
    public static class EntityFactory
    {
        #region Factory Methods

        /// <summary>
        /// Gets the entity.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static IEntity GetEntity(string name, HttpContext context)
        {
            IEntity instance = null;
            switch (name)
            {
                case "rateditems":
                    instance = new EntityRatedItems(context);
                    break;
                case "users":
                    instance = new EntityUser(context);
                    break;
                case "config":
                    instance = new EntityConfigs(context);
                    break;
                case "skins":
                    instance = new EntitySkins(context);
                    break;
            }
            // Any unrecognised name returns null, which the caller must check before calling
            // Process.
            return instance;
        }
        #endregion
    }
    
}
