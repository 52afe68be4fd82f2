/*
 * Holds one queued delegate call, its arguments and two wait handles that link a waiting caller to
 * the thread that runs the call. One static lock, shared by every instance, orders Abort against
 * the start and the completion signals.
 */
using System;
using System.Threading;
using FendaLin.Basic.VBNET;

namespace FendaLin.Basic
{
  internal class _PendingEvent
  {
    static readonly object pendingeventslock_ = new object();
    readonly _DelegateWrapper dw_;
    object[] args_;
    readonly EventWaitHandle ewhstarted_;
    readonly EventWaitHandle ewhcompleted_;
    bool aborted_;
    Exception ex_;
    object result_;

    public static object PendingEventsLock
    {
      get
      {
        return _PendingEvent.pendingeventslock_;
      }
    }

    public bool Aborted
    {
      get
      {
        return aborted_;
      }
    }

    public _PendingEvent(
      _DelegateWrapper dw,
      object[] Args,
      EventWaitHandle ewhstarted,
      EventWaitHandle ewhcompleted)
    {
      dw_ = dw;
      args_ = Args;
      ewhstarted_ = ewhstarted;
      ewhcompleted_ = ewhcompleted;
    }

    /// <summary>
    /// Marks the call aborted only if the started handle is not yet set; a zero timeout just tests
    /// the handle.
    /// </summary>
    public void Abort()
    {
      lock (pendingeventslock_)
      {
        // A call that has already started runs on and signals its completion.
        aborted_ = !ewhstarted_.WaitOne(0);
      }
    }

    public void Invoke()
    {
      // With no started handle there is no abort check before running.
      if (ewhstarted_ != null)
      {
        lock (pendingeventslock_)
        {
          if (aborted_ == true)
            return;
          ewhstarted_.Set();
        }
      }

      try
      {
        // Failures are stored rather than thrown, so the completed handle is still set and the
        // waiter sees the exception through InvokeCompleted.
        result_ = dw_.InvokeImpl(args_);
      }
      catch (Exception exception)
      {
        ex_ = exception;
      }

      if (ewhcompleted_ != null)
      {
        lock (pendingeventslock_)
        {
          if (aborted_ == true)
            return;
          ewhcompleted_.Set();
        }
      }
    }

    /// <summary>
    /// Called after completion to rethrow the captured failure, or else to copy the possibly
    /// updated argument values back into Args and return the result.
    /// </summary>
    public Object InvokeCompleted(Object[] Args)
    {
      if (ex_ != null)
        throw ex_;
      // Args must be no longer than the stored argument array.
      for (int i = 0; i < Args.Length; ++i)
      {
        Args[i] = args_[i];
      }
      return result_;
    }
  }
}
