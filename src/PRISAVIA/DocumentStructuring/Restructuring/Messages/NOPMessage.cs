/*
 * Message that carries nothing but the action raising it; DocumentRestructurer.BroadcastMessage
 * ignores it.
 */
using PRISAVIA.DocumentStructuring.Restructuring.Actions;

namespace PRISAVIA.DocumentStructuring.Restructuring.Messages
{
    public class NOPMessage : IRestructureMessage
    {
        public IRestructureAction OriginAction { get; private set; }

        public NOPMessage(IRestructureAction originAction)
        {
            OriginAction = originAction;
        }
    }
}
