/*
 * Event arguments that carry a ProcessState value, set after construction through NewProcessState.
 */
using System;

namespace ALDATO.EcoSystem
{
  public class ProcessStateChangedEventArgs : EventArgs
  {
    private ProcessState _NewProcessState;

    public ProcessStateChangedEventArgs()
    {
    }

    public ProcessState NewProcessState
    {
      get { return _NewProcessState; }
      set { _NewProcessState = value; }
    }
  }
}
