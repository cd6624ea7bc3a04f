using System;

namespace Alnonex.Gavia
{
  /// <summary>
  /// Callback class for the TrainingPreparationEvent
  /// </summary>
  public class TrainingPreparationCallbackParam : EventArgs
  {
    /// <summary>
    /// Gets or sets the index.
    /// </summary>
    /// <value>The index.</value>
    public int Index 
    { 
      // Index is never checked against Max, so the pair is only as consistent as its producer
      // makes it.
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets the max.
    /// </summary>
    /// <value>The max.</value>
    public int Max 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="TrainingPreparationCallbackParam"/> is cancel.
    /// </summary>
    /// <value><c>true</c> if cancel; otherwise, <c>false</c>.</value>
    public bool Cancel 
    { 
      // Cancel has a public setter so a handler can answer back through this same object; it
      // starts as false.
      get; 
      set; 
    }
  }
}
