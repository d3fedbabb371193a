using System;
using Microsoft.MSIT.Ratings.Store;

namespace Microsoft.MSIT.Ratings.Business
{
    /// <summary>
    /// OnUpdateEventHandler
    /// </summary>
    internal delegate void OnUpdateEventHandler(object sender, EventArgs e);
}
