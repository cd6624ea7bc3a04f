/*
 * Holds an ordered list of restructure actions and serves as their message channel. Every added or
 * merged action is registered with this object, and DoRestructure runs the actions in the order
 * they were added. A DocumentClonedMessage broadcast by any action makes every action in the list
 * swap the old clone placeholder for the new one. Disposing unregisters the channel from all
 * listed actions.
 */
using System;
using System.Collections.Generic;

using PRISAVIA.DocumentStructuring.Restructuring.Actions;
using PRISAVIA.DocumentStructuring.Restructuring.Messages;

namespace PRISAVIA.DocumentStructuring.Restructuring
{
    public class DocumentRestructurer : IRestructureMessageChannel, IDisposable
    {
        public IReadOnlyList<IRestructureAction> RestructureActions
        {
            get
            {
                return _restructureActions;
            }
        }

        private bool _disposed;

        private List<IRestructureAction> _restructureActions;

        public DocumentRestructurer()
        {
            _restructureActions = new List<IRestructureAction>();
        }


        /// <summary>
        /// Actions from other are registered with this channel and appended after the existing
        /// ones, so they run later; other's own list is left as it was.
        /// </summary>
        public void MergeDefinition(DocumentRestructurer other)
        {
            foreach(var action in other.RestructureActions)
            {
                action.AddMessageChannel(this);
            }
            _restructureActions.AddRange(other.RestructureActions);
        }

        public void AddAction(IRestructureAction action)
        {
            action.AddMessageChannel(this);
            _restructureActions.Add(action);
        }

        public void DoRestructure()
        {
            foreach(var action in RestructureActions)
            {
                action.ExecuteAction();
            }
        }

        public void BroadcastMessage(DocumentStructuring.Restructuring.Messages.IRestructureMessage message)
        {
            // Only DocumentClonedMessage is acted on and every other message type is ignored. The
            // update reaches all actions, including those that have already run.
            switch (message)
            {
                case DocumentClonedMessage msg:
                    {
                        foreach (var action in RestructureActions)
                        {
                            action.UpdateDocument(msg.OldDocumentClonePlacholder, msg.NewDocumentClonePlacholder);
                        }
                    }
                    break;
            }
        }

        protected virtual void Dispose (bool disposing)
        {
            // Repeated calls return at once; a call with disposing false only marks the object as
            // disposed.
            if(_disposed)
            {
                return;
            }

            if(disposing)
            {
                foreach(var action in RestructureActions)
                {
                    action.RemoveMessageChannel(this);
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
