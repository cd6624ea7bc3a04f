using System;

namespace Alnonex.Gavia
{
  /// <summary>
  /// Object used to collect and pass back statistic data of a knowledge base.
  /// </summary>
  public class KnowledgeBaseStatistics
  {
    /// <summary>
    /// Gets or sets a value indicating whether the knowledge base is trained.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if the knowledge base is trained; otherwise, <c>false</c>.
    /// </value>
    public bool IsTrained 
    { 
      // No setter here validates anything, so counts and sizes hold whatever the producer assigns,
      // including zero or negative values. An object that was never filled reports an untrained
      // knowledge base with every number at zero.
      get; 
      set; 
    }
    /// <summary>
    /// Gets or sets the training document count.
    /// </summary>
    /// <value>The training document count.</value>
    public int TrainingDocumentCount 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets the training snippet count.
    /// </summary>
    /// <value>The training snippet count.</value>
    public int TrainingSnippetCount 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets the extraction pattern count.
    /// </summary>
    /// <value>The extraction pattern count.</value>
    public int ExtractionPatternCount 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets the size of the model.
    /// </summary>
    /// <value>The size of the model.</value>
    public int ModelSize 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets the average conflict level.
    /// </summary>
    /// <value>The average conflict level.</value>
    public double AverageConflictLevel 
    { 
      // This is the only fractional member; every other statistic is an int.
      get; 
      set; 
    }
  }
}
