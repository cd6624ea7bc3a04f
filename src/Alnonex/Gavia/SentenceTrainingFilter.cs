namespace Alnonex.Gavia
{
    /// <summary>
    /// Enumeration of training filters for sentence training.
    /// </summary>
    public enum SentenceTrainingFilter
    {
        /// <summary>
        /// Train all sentences.
        /// </summary>
        TrainAllSentences = 0,

        /// <summary>
        /// Train only sentences that are part of a tagged page.
        /// Other sentences that are not tagged directly are ignored for training.
        /// </summary>
        TrainTaggedPagesOnly = 1,

        /// <summary>
        /// Train only sentences that are part of a tagged paragraph.
        /// Other paragraphs that are not tagged directly are ignored for training.
        /// </summary>
        TrainTaggedParagraphsOnly = 2,

        /// <summary>
        /// Train only tagged sentences.
        /// Other sentences that are not tagged directly are ignored for training.
        /// </summary>
        TrainTaggedSentencesOnly = 3,
    }
}
