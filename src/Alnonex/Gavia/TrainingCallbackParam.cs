using System;

namespace Alnonex.Gavia
{
  /// <summary>
  /// CancelTraining has a public setter so a handler can answer back through this same object.
  /// Iteration is not checked against MaxCount.
  /// </summary>
  public class TrainingCallbackParam : EventArgs
  {
    /// <summary>
    /// Gets or sets the iteration.
    /// </summary>
    /// <value>The iteration.</value>
    public int Iteration 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets the max count.
    /// </summary>
    /// <value>The max count.</value>
    public int MaxCount 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets the message.
    /// </summary>
    /// <value>The message.</value>
    public string Message 
    { 
      get; 
      set; 
    }

    /// <summary>
    /// Gets or sets a value indicating whether [cancel training].
    /// </summary>
    /// <value><c>true</c> if [cancel training]; otherwise, <c>false</c>.</value>
    public bool CancelTraining 
    { 
      get; 
      set; 
    }
  }
}
