namespace Alnonex.Gavia
{
    /// <summary>
    /// Enumeration of sentence types. Primarily meant as outputs of a 
    /// sentence classifier.
    /// </summary>
    public enum SentenceType
    {
        /// <summary>
        /// Decided that the writer is unsure of the type.
        /// <para/>Should be placed at index 0.
        /// </summary>
        Default = 0,
        /// <summary>
        /// Same indentation as previous/following line.
        /// <para/>Does not start with caps. 
        /// <para/>Ends with a period.
        /// </summary>
        RunningText,
        /// <summary>
        /// Less than 5 words. 
        /// <para/>No ending period. 
        /// <para/>Font size of first word will tell if header or title.
        /// </summary> 
        Header,
        /// <summary>
        /// For consumer electronics doc most labels are uppercase words at the last part of a sentence. 
        /// <para/>An ending colon (due to misclassifier due to OCR?) is also an indicator of Labels.
        /// </summary>
        Label,
        /// <summary>
        /// Starts with bullet or *
        /// </summary>
        BulletItem,
        /// <summary>
        /// Same indentation as previous/following 
        /// line. No autonumber +  .01 for all caps. No autonumber for first char alpha first word 
        /// length 1. Ends with no period.
        /// </summary>
        PageTitle,
        /// <summary>
        /// Implicitly numbered 6, like the others counting up from Default = 0. Inserting a member
        /// above this one renumbers everything after it, which changes any stored or
        /// classifier-produced numeric values.
        /// </summary>
        RunningTextWithLabel
    }//enum SentenceType
}
