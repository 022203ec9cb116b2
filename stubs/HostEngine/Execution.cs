// Stand-in for the host engine's executions: each runs a body on its own OS threads, can be
// terminated or aborted, and records its error and result status. Also its threads, sequence
// contexts, batches and result logs.
using System;
using System.Collections.Generic;
using System.Threading;
using TSSyncLib;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum ExecutionRunStates
    {
        ExecRunState_Running,
        ExecRunState_Stopped,
    }

    public enum ExecutionTerminationStates
    {
        ExecTermState_Normal,
        ExecTermState_Terminating,
        ExecTermState_TerminatingInteractive,
        ExecTermState_Aborting,
        ExecTermState_KillingThreads,
    }

    public class Execution
    {
        private readonly Engine mEngine;
        // The threads that still run; Monitor.PulseAll on it wakes the waits for their end.
        private readonly List<Thread> mThreads = new List<Thread>();
        private volatile ExecutionTerminationStates mTermState = ExecutionTerminationStates.ExecTermState_Normal;

        public readonly PropertyObject ErrorObject;
        public volatile string ResultStatus = "Passed";

        public Execution(Engine engine, Action<SequenceContext> body)
        {
            mEngine = engine;
            ErrorObject = engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, string.Empty, 0);
            ErrorObject.SetValBoolean("Occurred", 1, false);
            ErrorObject.SetValString("Msg", 1, string.Empty);
            ErrorObject.SetValNumber("Code", 1, 0);
            NewThread(body);
        }

        // Starts another thread in this execution.
        public Thread NewThread(Action<SequenceContext> body)
        {
            Thread thread = new Thread(mEngine, this);
            lock (mThreads)
            {
                mThreads.Add(thread);
            }
            new System.Threading.Thread(() => Run(thread, body)) { IsBackground = true }.Start();
            return thread;
        }

        private void Run(Thread thread, Action<SequenceContext> body)
        {
            try
            {
                body(new SequenceContext(mEngine, thread, this));
            }
            catch (Exception ex)
            {
                ErrorObject.SetValBoolean("Occurred", 0, true);
                ErrorObject.SetValString("Msg", 0, ex.Message);
                ErrorObject.SetValNumber("Code", 0, ex.HResult);
                ResultStatus = "Error";
            }
            finally
            {
                lock (mThreads)
                {
                    mThreads.Remove(thread);
                    Monitor.PulseAll(mThreads);
                }
            }
        }

        internal bool IsStopping
        {
            get { return mTermState != ExecutionTerminationStates.ExecTermState_Normal; }
        }

        public void Terminate()
        {
            Stop(ExecutionTerminationStates.ExecTermState_Terminating);
        }

        public void Abort()
        {
            Stop(ExecutionTerminationStates.ExecTermState_Aborting);
        }

        /// <summary>
        /// This only records the state, and Aborting is never replaced by a later Terminate. The
        /// body keeps running, and only the termination monitor and waits given a context of this
        /// execution see the state, whereas TestStand's Terminate and Abort end the execution.
        /// </summary>
        private void Stop(ExecutionTerminationStates termState)
        {
            lock (mThreads)
            {
                if (mTermState != ExecutionTerminationStates.ExecTermState_Aborting)
                {
                    mTermState = termState;
                }
            }
        }

        public PropertyObject InitTerminationMonitor()
        {
            return mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, string.Empty, 0);
        }

        public bool GetTerminationMonitorStatus(PropertyObject terminationMonitorData, SequenceContext sequenceContext)
        {
            return IsStopping;
        }

        public void GetStates(out ExecutionRunStates runState, out ExecutionTerminationStates termState)
        {
            lock (mThreads)
            {
                runState = mThreads.Count > 0 ? ExecutionRunStates.ExecRunState_Running : ExecutionRunStates.ExecRunState_Stopped;
                termState = mTermState;
            }
        }

        public int NumThreads
        {
            get
            {
                lock (mThreads)
                {
                    return mThreads.Count;
                }
            }
        }

        public Thread GetThread(int index)
        {
            lock (mThreads)
            {
                return mThreads[index];
            }
        }

        public bool WaitForEndEx(double timeoutInSeconds, bool processWindowsMsgs, object unused, SequenceContext callingSequenceContext)
        {
            return WaitForThreads(() => mThreads.Count == 0, timeoutInSeconds, callingSequenceContext);
        }

        internal bool WaitForThreads(Func<bool> ended, double timeoutInSeconds, SequenceContext callingSequenceContext)
        {
            lock (mThreads)
            {
                return Waiting.Until(mThreads, ended, timeoutInSeconds, callingSequenceContext) == WaitResult.WaitResult_Success;
            }
        }

        internal bool IsRunning(Thread thread)
        {
            return mThreads.Contains(thread);
        }
    }

    public class Thread
    {
        private readonly Engine mEngine;
        private readonly Execution mExecution;
        private Batch mBatch;

        internal Thread(Engine engine, Execution execution)
        {
            mEngine = engine;
            mExecution = execution;
        }

        public bool ExternallySuspended { get; set; }

        // A timeout of 0 only checks; -1 waits as long as it takes.
        public bool WaitForEnd(double timeoutInSeconds, bool processWindowsMsgs, object unused, object callingSequenceContext)
        {
            return mExecution.WaitForThreads(() => !mExecution.IsRunning(this), timeoutInSeconds, callingSequenceContext as SequenceContext);
        }

        // A null batch takes the thread out of its batch.
        public void AddToBatch(Batch batch, int orderNumber)
        {
            mBatch?.Remove(this);
            mBatch = batch;
            mBatch?.Add(this, orderNumber);
        }

        /// <summary>
        /// The message is only added to Engine.UIMessages and the call never waits, even when
        /// synchronous is set, whereas TestStand then waits for the user interface to process the
        /// message.
        /// </summary>
        public void PostUIMessageEx(UIMessageCodes eventCode, double numericDataParam, string stringDataParam, object activeXDataParam, bool synchronous)
        {
            mEngine.PostUIMessage(new UIMessage { Event = eventCode, NumericData = numericDataParam, StringData = stringDataParam, ActiveXData = activeXDataParam });
        }
    }

    public class SequenceContext
    {
        private readonly PropertyObject mProperties;

        internal SequenceContext(Engine engine, Thread thread, Execution execution)
        {
            Engine = engine;
            Thread = thread;
            Execution = execution;
            mProperties = engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, string.Empty, 0);
        }

        public Engine Engine { get; }

        public Thread Thread { get; }

        public Execution Execution { get; }

        public PropertyObject AsPropertyObject()
        {
            return mProperties;
        }
    }

    // The threads in a batch, with their order numbers.
    public class Batch
    {
        private readonly Dictionary<Thread, int> mOrders = new Dictionary<Thread, int>();

        internal void Add(Thread thread, int orderNumber)
        {
            lock (mOrders)
            {
                mOrders[thread] = orderNumber;
            }
        }

        internal void Remove(Thread thread)
        {
            lock (mOrders)
            {
                mOrders.Remove(thread);
            }
        }

        public IReadOnlyDictionary<Thread, int> Orders
        {
            get
            {
                lock (mOrders)
                {
                    return new Dictionary<Thread, int>(mOrders);
                }
            }
        }
    }

    // Passed around only.
    public class ResultLog
    {
    }
}
