/*
 * Blocks a TestStand sequence thread until a condition holds, without polling on that thread.
 * WaitUntil checks the condition once; if it is false, it creates a fresh TSSyncLib notification,
 * starts a background thread that polls the condition and the execution's termination status at a
 * fixed interval, and waits on the notification until that poller sets it. The public classes
 * supply the condition through QueryStopWaiting: at most one thread left in the execution, or a
 * value at or below a limit. Their constructors perform the wait, except where WaitIfLimitExceeded
 * is told to defer it.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using System.Threading;
using TSSyncLib;

namespace ManagedModelSupport
{
    /// <summary>
    /// StopWaiting is called once on the waiting thread and then repeatedly on the polling thread.
    /// </summary>
    interface QueryStopWaiting
    {
        bool StopWaiting();
    }

    class WaitUntil
    {
        private Execution mExecution;
        private SequenceContext mSequenceContext;
        private int mSleepInterval;
        private TSSyncLib.Notification mNotification;
        private QueryStopWaiting mQueryStopWaiting;
        private Exception mException;

        internal Execution Execution
        {
            get { return mExecution; }
        }

        internal SequenceContext SequenceContext
        {
            get { return mSequenceContext; }
        }

        /// <summary>
        /// The execution is captured from the context once; the poll interval defaults to 100 ms.
        /// </summary>
        internal WaitUntil(QueryStopWaiting queryStopWaiting, SequenceContext sequenceContext, int sleepIntervalInMilliseconds = 100)
        {
            mExecution = sequenceContext.Execution;
            mSequenceContext = sequenceContext;
            mSleepInterval = sleepIntervalInMilliseconds;
            mQueryStopWaiting = queryStopWaiting;
        }

        internal void WaitForCondition()
        {
            // When the condition already holds, no notification or thread is created and the call
            // returns at once.
            if (mQueryStopWaiting.StopWaiting() == false)
            {
                SyncManager SM = SequenceContext.Engine.GetSyncManager("") as SyncManager;
                bool alreadyExists;
                mNotification = SM.CreateNotification("", out alreadyExists);
                var thread = new System.Threading.Thread(new ThreadStart(this.Monitor));
                thread.Start();
                WaitResult waitResult;
                // The poller sets this notification in its finally block, so the wait ends
                // whenever Monitor finishes, for any reason.
                mNotification.Wait(null, -1, SequenceContext, true, out waitResult);
                // An exception raised on the polling thread is rethrown here, on the waiting
                // thread.
                if (mException != null)
                {
                    throw mException;
                }
            }
        }

        private void Monitor()
        {
            try
            {
                PropertyObject TerminationHandle = mExecution.InitTerminationMonitor();
                // Polling stops when the condition holds or the termination monitor reports a
                // terminate or abort of the execution.
                while (mQueryStopWaiting.StopWaiting() == false && mExecution.GetTerminationMonitorStatus(TerminationHandle, mSequenceContext) == false)
                {
                    System.Threading.Thread.Sleep(mSleepInterval);
                }
            }
            catch (Exception ex)
            {
                mException = ex;
            }
            finally
            {
                // Notifying only one thread wakes the single waiter blocked in WaitForCondition.
                mNotification.SetEx(mSequenceContext, null, notifyOneThread: true, lockLock: false);
            }
        }
    }

    /// <summary>
    /// Waits until the execution is down to at most one thread; the constructor blocks until then.
    /// </summary>
    public class WaitUntilLastThread : QueryStopWaiting
    {
        WaitUntil mWaitUntil;

        public WaitUntilLastThread(SequenceContext sequenceContext, int sleepIntervalInMilliseconds = 100)
        {
            mWaitUntil = new WaitUntil(this, sequenceContext, sleepIntervalInMilliseconds);
            mWaitUntil.WaitForCondition();
        }

        public bool StopWaiting()
        {
            // With three threads running this is false and polling continues; at one thread the
            // wait ends.
            return mWaitUntil.Execution.NumThreads <= 1;
        }
    }

    public class WaitIfLimitExceeded : QueryStopWaiting
    {
        private WaitUntil mWaitUntil;
        private PropertyObject mValue;
        private PropertyObject mLimit;

        /// <summary>
        /// Passing waitNow false lets a derived class finish its own setup before calling WaitNow.
        /// </summary>
        public WaitIfLimitExceeded(PropertyObject value, PropertyObject limit, SequenceContext sequenceContext, int sleepIntervalInMilliseconds = 100, bool waitNow = true)
        {
            mValue = value;
            mLimit = limit;
            mWaitUntil = new WaitUntil(this, sequenceContext, sleepIntervalInMilliseconds);
            if (waitNow == true)
            {
                WaitNow();
            }
        }

        public void WaitNow()
        {
            mWaitUntil.WaitForCondition();
        }

        public bool StopWaiting()
        {
            // Both values are read again on every poll, so another thread lowering the value ends
            // the wait; value 5 with limit 4 keeps waiting, while 4 with limit 4 stops.
            return mValue.GetValNumber("", 0) <= mLimit.GetValNumber("", 0);
         }
    }

    public class WaitIfThreadLimitExceeded : WaitIfLimitExceeded, QueryStopWaiting
    {
        private Engine mEngine;

        /// <summary>
        /// Defers the base wait, stores the engine, then waits with the base value-versus-limit
        /// condition.
        /// </summary>
        public WaitIfThreadLimitExceeded(Engine engine, PropertyObject value, PropertyObject limit, SequenceContext sequenceContext, int sleepIntervalInMilliseconds = 100)
            : base(value, limit, sequenceContext, sleepIntervalInMilliseconds, waitNow: false)
        {
            mEngine = engine;
            WaitNow();
        }

        /// <summary>
        /// Re-implementing the interface routes WaitUntil's calls here, and this delegates to the
        /// base check, so the condition is unchanged.
        /// </summary>
        bool QueryStopWaiting.StopWaiting()
        {
            return base.StopWaiting();
        }
    }
}
