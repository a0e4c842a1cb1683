// Stand-in for KrokMp's log helper (log): error messages go to Unity's log.
#pragma warning disable CS8981 // the type keeps KrokMp's lower-case name, which src looks up by string
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class log
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void error(string message, bool withStackTrace)
    {
        Debug.LogError(withStackTrace ? message + Environment.NewLine + Environment.StackTrace : message);
    }
}
