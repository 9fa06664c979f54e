/*
 * Keeps a cancel flag that SetCanceling writes and IsCanceling reads.
 */
namespace Pelrenia.ProcessCodeBasic {
    public class CancelTextOperation
    {
        public bool IsCanceling { get; private set; }

        public void SetCanceling(bool value)
        {
            IsCanceling = value;
        }
    }
}
