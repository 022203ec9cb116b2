// Stand-in for the host's synchronization library TSSyncLib: the sync manager with its queues and
// notifications, whose waits run out after their timeout or end when the waiting execution stops.
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.TestStand.Interop.API;

namespace TSSyncLib
{
    internal static class Waiting
    {
        private static readonly TimeSpan sPollInterval = TimeSpan.FromMilliseconds(20);

        // The caller holds the lock on gate, and Monitor.PulseAll(gate) wakes the waits on it. A
        // negative timeout waits as long as it takes; 0 only checks.
        internal static WaitResult Until(object gate, Func<bool> ready, double timeoutInSeconds, SequenceContext sequenceContext)
        {
            DateTime end = timeoutInSeconds < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(timeoutInSeconds);
            while (!ready())
            {
                if (sequenceContext != null && sequenceContext.Execution.IsStopping)
                {
                    return WaitResult.WaitResult_TerminateOrAbortOccurred;
                }
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return WaitResult.WaitResult_TimeoutOccurred;
                }
                Monitor.Wait(gate, left < sPollInterval ? left : sPollInterval);
            }
            return WaitResult.WaitResult_Success;
        }
    }

    public class SyncManager
    {
        private readonly Dictionary<string, object> mNamedObjects = new Dictionary<string, object>();

        internal SyncManager()
        {
        }

        public Queue CreateQueue(string name, int maxElements, out bool alreadyExists)
        {
            return Create(name, () => new Queue(maxElements), out alreadyExists);
        }

        public Notification CreateNotification(string name, out bool alreadyExists)
        {
            return Create(name, () => new Notification(), out alreadyExists);
        }

        // An empty name makes a new unnamed object.
        private T Create<T>(string name, Func<T> create, out bool alreadyExists)
        {
            lock (mNamedObjects)
            {
                object syncObject = null;
                alreadyExists = !string.IsNullOrEmpty(name) && mNamedObjects.TryGetValue(name, out syncObject);
                if (!alreadyExists)
                {
                    syncObject = create();
                    if (!string.IsNullOrEmpty(name))
                    {
                        mNamedObjects.Add(name, syncObject);
                    }
                }
                return (T)syncObject;
            }
        }
    }

    public class Queue
    {
        private readonly Queue<PropertyObject> mElements = new Queue<PropertyObject>();
        private readonly int mMaxElements;

        internal Queue(int maxElements)
        {
            mMaxElements = maxElements;
        }

        // Adds the element at the back, and waits for room only when the queue was made with a size.
        public void Enqueue(bool unused1, FullQueueOption fullQueueOption, PropertyObject element, bool unused2, double timeoutInSeconds, SequenceContext sequenceContext, bool processWindowsMsgs, out WaitResult waitResult, out EnqueueResult enqueueResult)
        {
            lock (mElements)
            {
                waitResult = Waiting.Until(mElements, () => mMaxElements <= 0 || mElements.Count < mMaxElements, timeoutInSeconds, sequenceContext);
                enqueueResult = EnqueueResult.EnqueueResult_NotEnqueued;
                if (waitResult == WaitResult.WaitResult_Success)
                {
                    mElements.Enqueue(element);
                    enqueueResult = EnqueueResult.EnqueueResult_Enqueued;
                    Monitor.PulseAll(mElements);
                }
            }
        }

        // Waits for an element and removes it; on success the destination reference refers to it.
        public void Dequeue(bool unused1, bool unused2, PropertyObject destination, double timeoutInSeconds, SequenceContext sequenceContext, bool processWindowsMsgs, out WaitResult waitResult)
        {
            lock (mElements)
            {
                waitResult = Waiting.Until(mElements, () => mElements.Count > 0, timeoutInSeconds, sequenceContext);
                if (waitResult == WaitResult.WaitResult_Success)
                {
                    destination.SetValInterface("", 0, mElements.Dequeue());
                    Monitor.PulseAll(mElements);
                }
            }
        }
    }

    public class Notification
    {
        private readonly object mLock = new object();
        // Set until ClearEx.
        private bool mSet;
        // Set with lockLock, and not yet taken by a wait.
        private bool mPending;
        // How many of the waits that began before the last set it still releases.
        private int mReleases;
        private long mGeneration;

        internal Notification()
        {
        }

        public void SetEx(SequenceContext sequenceContext, object data, bool notifyOneThread, bool lockLock)
        {
            lock (mLock)
            {
                mSet = !lockLock;
                mPending = lockLock;
                mReleases = (notifyOneThread || lockLock) ? 1 : int.MaxValue;
                mGeneration++;
                Monitor.PulseAll(mLock);
            }
        }

        public void ClearEx(SequenceContext sequenceContext)
        {
            lock (mLock)
            {
                mSet = false;
                mPending = false;
                mReleases = 0;
            }
        }

        public void Wait(object data, double timeoutInSeconds, SequenceContext sequenceContext, bool processWindowsMsgs, out WaitResult waitResult)
        {
            lock (mLock)
            {
                long generation = mGeneration;
                waitResult = Waiting.Until(mLock, () => IsReleased(generation), timeoutInSeconds, sequenceContext);
            }
        }

        private bool IsReleased(long generation)
        {
            if (generation != mGeneration && mReleases > 0)
            {
                mReleases--;
            }
            else if (generation != mGeneration || !(mSet || mPending))
            {
                return false;
            }
            if (mPending)
            {
                mPending = false;
                mReleases = 0;
            }
            return true;
        }
    }
}
