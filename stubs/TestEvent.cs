// Stand-in for the native storage test (namespace Diagnostic), which can't be had here:
// it holds only the cancel flag that DiagWrapper sets and reads. The status reads true
// until a cancel is asked for.
namespace Diagnostic
{
    public class TestEvent
    {
        private bool cancelled;

        public void SetCancelFlag(bool cancel)
        {
            cancelled = cancel;
        }

        public bool GetCancelStatus()
        {
            return !cancelled;
        }
    }
}
