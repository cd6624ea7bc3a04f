/*
 * Holds the outcome of classifying a document: an overall result with a classified flag and
 * document type, plus a list of per-candidate items, each carrying a confidence and a combinable
 * set of status flags.
 */
using System;
using System.Collections.Generic;
using MIVONEX.RT.API.Document;

namespace MIVONEX.RT.Activities.Extensions.ClassificationResult
{
    public class ClassificationResultItem : MIVONEXExtensionBase
    {
        public int ID { get; set; }
        public string DocumentType { get; set; }
        public string DisplayName { get; set; }
        public int ParentID { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// Several flags may be set at once, for example 1 | 2 = 3 for HasConfidence plus
        /// IsFinalResult.
        /// </summary>
        public ClassificationStatus ClassificationStatus { get; set; }
    }

    public class ClassificationResult : MIVONEXExtensionBase
    {
        public ClassificationResult()
        {
            // Starts the list empty so items can be added without a null check, though the public
            // setter can still replace it.
            AllResults = new List<ClassificationResultItem>();
        }

        public bool IsClassified { get; set; }
        public string DocumentType { get; set; }
        public IList<ClassificationResultItem> AllResults { get; set; }
    }

    [Flags]
    public enum ClassificationStatus
    {
        None = 0,
        HasConfidence = 1,
        IsFinalResult = 2,
        FromLayoutClassifier = 4,
        FromContentClassifier = 8,
        FromTextRuleClassifier = 16,
        /// <summary>
        /// Mask of the three classifier bits, 4 | 8 | 16 = 28; a nonzero bitwise AND with it means
        /// at least one classifier source is set.
        /// </summary>
        AllClassifierTypes = FromLayoutClassifier | FromContentClassifier | FromTextRuleClassifier,
        ReplacedByParent = 32,
        ReplacedByChild = 64,
        IsReplacingCompetingChildren = 128,
        IsReplacingParent = 256,
        RedirectionSource = 512,
        RedirectionTarget = 1024,
        HasNegativePhrase = 2048,
        HasNegativePhraseDerived = 4096,
        SubtreeEvaluationStarted = 8192,
        SubtreeThresholdsApplied = 16384,
        DefaultClassificationResult = 32768,
        Rotation90CW = 65536,
        RotationUpsideDown = 131072,
        Rotation90CCW = 262144,
        NoRotation = 524288
    }
}
