/*
 * Hands Log a BepInExLog that wraps the given BepInEx source.
 */
using BepInEx.Logging;

using PrincessStudioDefinition;

namespace PrincessStudio;

internal static class LogInitier
{   
    internal static void Init(ManualLogSource log) => Log.Init(new BepInExLog(log));
}
