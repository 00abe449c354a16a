/*
 * Joins the parts with string.Concat and sends them to Debug.Log or, for Error, to Debug.LogError.
 */
using UnityEngine;

public static class D
{
    public static void Log(params object[] parts)
    {
        Debug.Log(string.Concat(parts));
    }

    public static void Error(params object[] parts)
    {
        Debug.LogError(string.Concat(parts));
    }
}
