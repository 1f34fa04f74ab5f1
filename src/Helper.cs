namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>
    /// The data handed to the progress callback.
    /// </summary>
    public class CallbackData
    {
        public int PercentageComplete { get; set; }
    }

    public delegate void RunTestCallback(CallbackData data);

    public enum STATUSCODE
    {
        PASSED,
        FAILED
    }
}
