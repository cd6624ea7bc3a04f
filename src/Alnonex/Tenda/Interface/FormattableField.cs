using Alnonex.Tenda.Extraction;

namespace Alnonex.Tenda.Interface
{
    /// <summary>
    /// Defines field that can be stylized
    /// </summary>
    public interface IFormattableField 
    {

        /// <summary>
        /// Both members are read-write; the interface places no rule linking them.
        /// </summary>
        string Text { get; set; }
        bool IsFormatted { get; set; }
    }

}
