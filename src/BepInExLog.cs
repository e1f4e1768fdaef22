/*
 * Forwards each ILog level call to the BepInEx method of the same name on the ManualLogSource
 * given at construction.
 */
using BepInEx.Logging;

using PrincessStudioDefinition;

namespace PrincessStudio;

internal class BepInExLog : ILog
{
    private readonly ManualLogSource _logSource;
    internal BepInExLog(ManualLogSource logSource)
    {
        _logSource = logSource;
    }

    /// <summary>
    /// These are explicit implementations, so they can be called only through an ILog reference.
    /// </summary>
    void ILog.Debug(object data) => _logSource.LogDebug(data);

    void ILog.Error(object data) => _logSource.LogError(data);

    void ILog.Fatal(object data) => _logSource.LogFatal(data);

    void ILog.Info(object data) => _logSource.LogInfo(data);

    void ILog.Message(object data) => _logSource.LogMessage(data);

    void ILog.Warning(object data) => _logSource.LogWarning(data);
}
