/*
 * Lets any object be turned into JSON by handing it to ObjectHelper.
 */
using ESocial.Assets.Helpers;

namespace ESocial.Assets.Extensions
{
    public static class ObjectExtensions
    {
        public static string ToJson(this object value) => ObjectHelper.ToJson(value);
    }
}
