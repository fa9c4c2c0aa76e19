/*
 * Logs a critical message with the current time, then kills the current process at once, skipping
 * normal shutdown.
 */
using System;
using System.Diagnostics;
using FundamentalLib;
using System.Numerics;
using Newtonsoft.Json;

static public class JustMessyFunctions
{
    static public void Suicide()
    {
        DLog.Critical($"Decide to suicide @ {DateTime.Now}");
        Process.GetCurrentProcess().Kill();
    }
}
