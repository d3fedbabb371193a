namespace Microsoft.MSIT.RatingsCore.WebParts
{
    enum EnumSkinType
    {
        // used with "SkinType" which will render the appropriate side of the control.
        Comment,
        Rating
    }

}
