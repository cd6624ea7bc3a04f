/*
 * Receiver that actions call with each message they produce.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Messages;

namespace PRISAVIA.DocumentStructuring.Restructuring {
    public interface IRestructureMessageChannel {
        void BroadcastMessage(IRestructureMessage message);
    }
}
