/*
 * Base contract for messages: each one names the action that produced it.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Actions;

namespace PRISAVIA.DocumentStructuring.Restructuring.Messages {
    public interface IRestructureMessage {
        IRestructureAction OriginAction { get; }
    }
}
