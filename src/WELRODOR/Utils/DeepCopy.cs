using Newtonsoft.Json;

namespace WELRODOR.Utils
{
    public static class DeepCopy
    {
        /// <summary>
        /// A copy that shares no object with the source, made through its JSON form.
        /// </summary>
        public static T Clone<T>(T source)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }
    }
}
