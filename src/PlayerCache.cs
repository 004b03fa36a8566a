/*
 * Saves values in PlayerPrefs as JSON strings by wrapping them in a SaveBean, and reads them back
 * coerced to the requested type. RestoreInUnity returns the decoded value directly when it is
 * already a T. Otherwise it parses the value's ToString text per type, and types it doesn't list
 * come back as default.
 */
using System;
using UnityEngine;

public static class PlayerCache
{
    /// <summary>
    /// Cached Type objects, compared against typeof(T) to pick a parse branch in RestoreInUnity.
    /// </summary>
    static Type typeInt = typeof(int);
    static Type typeIntArray = typeof(int[]);
    static Type typeLong = typeof(long);
    static Type typeLongArray = typeof(long[]);
    static Type typeFloat = typeof(float);
    static Type typeFloatArray = typeof(float[]);
    static Type typeDouble = typeof(double);
    static Type typeDoubleArray = typeof(double[]);
    static Type typeByte = typeof(byte);
    static Type typeByteArray = typeof(byte[]);

    [Serializable]
    class SaveBean
    {
        public object Data;
    }

    public static void RemoveKey(this string key)
    {
        PlayerPrefs.DeleteKey(key);
    }

    public static bool HasKey(this string key)
    {
        return PlayerPrefs.HasKey(key);
    }

    /// <summary>
    /// 存储本地cache
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    public static void StoreInUnity(this string key, object value)
    {
        // Floats are widened to double before serialization. Reading one back as float then takes
        // the float.TryParse branch whenever the decoded value isn't already a float.
        if (value is float) value = (double) (float) value;
        PlayerPrefs.SetString(
            key, UtilsExtend.ToJson(
                new SaveBean()
                {
                    Data = value
                }
            )
        );
    }

    /// <summary>
    /// 还原本地记录
    /// </summary>
    /// <returns>The stored value.</returns>
    /// <param name="key">Key.</param>
    public static T RestoreInUnity<T>(this string key)
    {
        // A missing key gives default(T), for example 0 for int or null for arrays.
        if (!HasKey(key))
            return default;
        var decode = PlayerPrefs.GetString(key).DecodeJson<SaveBean>();
        if (decode.Data is T value)
            return value;
        var thisType = typeof(T);
        if (thisType == typeInt)
        {
            // A failed TryParse leaves a at 0: stored text "42" gives 42, while "abc" gives 0.
            int.TryParse(decode.Data.ToString(), out int a);
            return (T) (object) a;
        }
        if (thisType == typeLong)
        {
            long.TryParse(decode.Data.ToString(), out long a);
            return (T) (object) a;
        }
        if (thisType == typeByte)
        {
            byte.TryParse(decode.Data.ToString(), out byte a);
            return (T) (object) a;
        }
        if (thisType == typeFloat)
        {
            float.TryParse(decode.Data.ToString(), out float a);
            return (T) (object) a;
        }
        if (thisType == typeDouble)
        {
            double.TryParse(decode.Data.ToString(), out double a);
            return (T) (object) a;
        }
        if (thisType == typeDoubleArray)
            return (T) (object) decode.Data.ToString().DecodeJson<double[]>();
        if (thisType == typeLongArray)
            return (T) (object) decode.Data.ToString().DecodeJson<long[]>();
        if (thisType == typeIntArray)
            return (T) (object) decode.Data.ToString().DecodeJson<int[]>();
        if (thisType == typeFloatArray)
            return (T) (object) decode.Data.ToString().DecodeJson<float[]>();
        // byte[] values must come back as Base64 text; anything else makes FromBase64String throw
        // FormatException.
        if (thisType == typeByteArray)
            return (T) (object) Convert.FromBase64String(decode.Data.ToString());
        return default;
    }
}
