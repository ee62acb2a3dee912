/*
 * Lists the states a reader check reports through its status events.
 */
#pragma warning disable 1591

namespace caltatra.DevTools.Communication.ReaderCheck.Parameters
{
    public enum CheckStatus
    {
        FAILED,
        RUNNING,
        NO_ANSWER,
        COMPLETED
    }
}
