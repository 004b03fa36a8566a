/*
 * Extension helpers that send any object, plus optional extra values, to Unity's console at error,
 * info or warning level. Each value becomes its own log entry, and all output is gated by the show
 * flag.
 */
using UnityEngine;

public static class Log
{
    public static void Error(this object val, params object[] error)
    {
        // Both branches log val first. When extras are given, each element of the array is then
        // logged as a separate entry.
        if (error.Length == 0)
            Errors(val);
        else { Errors(val); Errors(error); }
    }

    public static void Errors(params object[] error)
    {
        if (show)
            foreach (var o in error)
                UnityEngine.Debug.LogError(o);
    }

    public static void Debug(this object val, params object[] error)
    {
        if (error.Length == 0)
            Debugs(val);
        else { Debugs(val); Debugs(error); }
    }

    public static void Debugs(params object[] v)
    {
        if (show)
            foreach (var o in v)
                UnityEngine.Debug.Log(o);
    }

    public static void Warning(this object val, params object[] error)
    {
        if (error.Length == 0)
            Warnings(val);
        else { Warnings(val); Warnings(error); }
    }

    public static void Warnings(params object[] v)
    {
        if (show)
            foreach (var o in v)
                UnityEngine.Debug.LogWarning(o);
    }

    private static bool show = true;
}
