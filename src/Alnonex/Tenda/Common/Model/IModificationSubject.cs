namespace Alnonex.Tenda.Common.Model
{
    /// <summary>
    /// An object whose modifications can be listened to.
    /// </summary>
    public interface IModificationSubject
    {
        void ClearModifications();

        void AddModificationListener(IModificationListener listener);

        void RemoveModificationListener(IModificationListener listener);
    }

    /// <summary>
    /// Is notified of the modifications of the subjects it listens to.
    /// </summary>
    public interface IModificationListener
    {
        /// <summary>
        /// The subject is passed along so one listener can observe several subjects.
        /// </summary>
        void NotifyModification(IModificationSubject subject, string change);
    }

    /// <summary>
    /// An object that knows whether it was modified.
    /// </summary>
    public interface IModifieable
    {
        /// <summary>
        /// Settable so the flag can also be reset.
        /// </summary>
        bool IsModified { get; set; }
    }
}
