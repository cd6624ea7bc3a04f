namespace Alnonex.Pellelor.Documents
{
    /// <summary>
    /// An interface for the decoupled source of contract data
    /// </summary>
    public interface IContractDataProvider
    {
        /// <summary>
        /// Returns the contract data for a given pellelor document
        /// </summary>
        /// <param name="pellelorDocument">The document for which the data is requested</param>
        /// <returns>null if no contract data is found, a valid ContractData object otherwise</returns>
        ContractData GetContractData(Document pellelorDocument);

    }
}
