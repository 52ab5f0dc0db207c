namespace Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService
{
    /// <summary>
    /// The phone's agent answers every session and action through this delegate. Before the call it sets
    /// DeviceDataProvider.LastActionResponse and IsLastActionSuccessed; isEnd is true when the agent has
    /// nothing more to report for the current session (its end-of-session answer).
    /// </summary>
    public delegate void ActionResultHandler(bool isEnd);
}
