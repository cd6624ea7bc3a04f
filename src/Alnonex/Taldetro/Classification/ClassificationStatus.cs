using System;
using System.Linq;

namespace Alnonex.Taldetro.Classification
{
   /// <summary>
   /// This enum is used towards classifier and tag implementations to define
   /// the kind of classification results.
   /// An implementation of ITrainingTag and/or IClassifier can call
   /// Document.SetClassifyStatus(...) in order to pass result type informations.
   /// This status is also stored in a Document and is available at callbacks
   /// of IClassificationResultListener ( see WasStatusSet(...)) as well as
   /// at thr results of Document.MatchWithTaggedRevision(...)(same call).
   /// There ar einludes both legacy versions (old Taldetro) and current values
   /// of this enum.
   /// </summary>
   [Flags]
   public enum ClassificationStatus
   {
      /// <summary>
      /// Nothing is known about
      /// </summary>
      None = 0x00000000,

      /// <summary>
      /// Confidence value is available
      /// </summary>
      //XMLP_CLASSIFICATION_STATUS_HASCONFIDENCE 0x0000000100000000L = 2^0
      HasConfidence = 0x00000001,

      /// <summary>
      /// Marks the result of a composite classifier (of a composite DecisionTree)
      /// as the end point of the classification for this document.
      /// </summary>
      //XMLP_CLASSIFICATION_STATUS_ISFINALRESULT 0x0000000200000000L = 2^1
      IsFinalResult = 2,

      /// <summary>
      /// This classification came from a layout classifier, e.g. by checking for images
      /// or some other layout-dependent criteria.
      /// </summary>
      //XMLP_CLASSIFICATION_STATUS_FROMLAYOUTCLASSIFIER 0x0000000400000000L = 2^2;
      FromLayoutClassifier = 4,

      /// <summary>
      /// This classification came from a content classifier, meaning one of the native ST5 classifiers
      /// </summary>
      //XMLP_CLASSIFICATION_STATUS_FROMCONTENTCLASSIFIER 0x0000000800000000L = 2^3;
      FromContentClassifier = 8,

      /// <summary>
      /// This classification came from a rule-based classifier,
      /// that works on pure text for rule evaluation
      /// </summary>
      //XMLP_CLASSIFICATION_STATUS_FROMTEXTCLASSIFIER 0x0000001000000000L = 2^4;
      FromTextRuleClassifier = 0x10,

      /// <summary>
      /// Mask all classifier types
      /// </summary>
      AllClassifierTypes = FromLayoutClassifier | FromContentClassifier | FromTextRuleClassifier | FromIDCardClassifier,

      /// <summary>
      /// Combinational status bit... used internally when two competing results were
      /// replaced by their parent result. The parent result now has this bit set.
      /// </summary>
      ReplacedByParent = 0x20,
      /// <summary>
      /// Combinational status bit...  used internally when two competing results were
      /// replaced by their parent result. The child (winner amongst its competing siblings)
      /// got this combinational status bit.
      /// </summary>
      ReplacedByChild = 0x40,
      /// <summary>
      /// Can be combined with the classifier type - marks sub-result
      /// that have been removed due to the competing children threshold
      /// </summary>
      IsReplacingCompetingChildren = 0x80,
      /// <summary>
      /// Added to the child that triggered the replacing of the parents,
      /// since it served as the factor judge
      /// </summary>
      IsReplacingParent = 0x100,
      /// <summary>
      /// Marks the child result of a result redirect as the redirection source
      /// </summary>
      RedirectionSource = 0x200,
      /// <summary>
      /// Marks the result redirection targets
      /// </summary>
      RedirectionTarget = 0x400,
      /// <summary>
      /// Can be combined with the classifier type - marks sub-result that
      /// triggered a knockout of rule-based match.
      /// </summary>
      HasNegativePhrase = 0x800,
      /// <summary>
      /// Combinational status - marks sub trees along a path that had a
      /// result with negative result.
      /// </summary>
      HasNegativePhraseDerived = 0x1000,
      /// <summary>
      /// set when the subtree evaluation started (different from setting the 'leaf result',
      /// because the subtre can be empty => i.e. no document type compatibility!!!
      /// </summary>
      SubtreeEvaluationStarted = 0x2000,

      /// <summary>
      /// A threshold - neg. phrase / competing children - was applied to this part
      /// of the classification subtree. Therefore no more 'negative thresholds'
      /// are applied. This behavior applies for neg. threshold and competing children alike!
      /// </summary>
      SubtreeThresholdsApplied = 16384, //0x0000000000004000,

      /// <summary>
      /// Added for composite gates - some need to know that the have
      /// reports a document type that means 'none could be classified'.
      /// They should not start a strong correlation for this document type since this
      /// would cause wild autolearning...
      /// </summary>
      DefaultClassificationResult = 0x8000,

      /// <summary>
      /// Result was turned 90° degree clockwise - thus the status marks the rotation applied
      /// to the subtree result
      /// </summary>
      Rotation90CW = 0x10000,
      /// <summary>
      /// Result was turned upside down - thus the status marks the rotation applied
      /// to the subtree result
      /// </summary>
      RotationUpsideDown = 0x20000,
      /// <summary>
      /// Result was turned 90° degree counterclockwise - thus the status marks the rotation applied
      /// to the subtree result
      /// </summary>
      Rotation90CCW = 0x40000,
      /// <summary>
      /// Result was classified unrotated (normal case, no rotation marked)
      /// </summary>
      NoRotation = 0x80000,

      //XMLP_CLASSIFICATION_STATUS_FROM_IDCARDCLASSIFIER 0x0000000100000000L,
      FromIDCardClassifier = 0x00100000,

      /// <summary>
      /// Not part of AllClassifierTypes, unlike FromIDCardClassifier, so a test against that mask
      /// does not detect results marked only with this bit. Like the other members it is a single
      /// bit, so it can be combined with any of them and must stay distinct from every other value.
      /// </summary>
      FromCustomExtension = 0x200000,

      /// <summary>
      /// The classifier failed on this result; a merged result holding it is invalid.
      /// </summary>
      ClsError = 0x400000,

      /// <summary>
      /// Custom status bit 1, set together with ClsError on an invalidated merged result.
      /// </summary>
      ClsCustom1 = 0x800000,

      /// <summary>
      /// The result was made up by the evaluation (a common parent or a redirection target), no classifier returned it.
      /// </summary>
      Virtual = 0x1000000,

      /// <summary>
      /// The page result was set by a page sequence rule.
      /// </summary>
      PageIsPageSequenceReplacement = 0x2000000,

      /// <summary>
      /// The former final result of a page that a page sequence rule replaced.
      /// </summary>
      ResultWasPageSequenceReplaced = 0x4000000,

      /// <summary>
      /// The page sequence result was taken from the results of the source pages.
      /// </summary>
      ResultFromSourcePages = 0x8000000
   }
}
