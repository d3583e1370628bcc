/*
 * Turns any object into a JSON string through Newtonsoft.Json, passing no per-call settings.
 */
using Newtonsoft.Json;

namespace ESocial.Assets.Helpers
{
    public static class ObjectHelper
    {
        public static string ToJson(object value) => JsonConvert.SerializeObject(value);
    }
}
