/*
 * Wraps Newtonsoft.Json's JsonConvert with default settings. Deserialize takes the target type at
 * run time and returns object, which callers must cast.
 */
using Newtonsoft.Json;
using System;

namespace JalviNo.eShop.FrameWorkLib.Serializing
{
    public interface IJsonSerializer
    {
        string Serialize(object obj);

        object Deserialize(string json, Type type);
    }

    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        public string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public object Deserialize(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }
    }
}
