using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

public static class UtilsExtend
{
    public static string ToJson(object obj)
    {
        return JsonConvert.SerializeObject(obj);
    }

    public static T DecodeJson<T>(this string json)
    {
        return JsonConvert.DeserializeObject<T>(json);
    }

    public static int Count<T>(IEnumerable<T> list)
    {
        return list.Count();
    }
}
