/*
 * Wraps a TSSyncLib notification so that disposing the wrapper sets it, at most once, and supplies
 * a localized display string read from the engine at construction.
 */
using System;
using TSSyncLib;
using NationalInstruments.TestStand.Interop.API;

namespace ManagedModelSupport
{
    public class RestartNotifierCleanup : IDisposable
    {
        private static readonly string RESOURCECATEGORY = "NI_BATCHCONTROLLERANDSOCKETSYNCHRONIZATION";
        private readonly TSSyncLib.Notification mRestartNotifier;
        private bool mDisposed;
        private readonly string mToString;

        internal RestartNotifierCleanup(NationalInstruments.TestStand.Interop.API.SequenceContext seqContext, Notification restartNotifier)
        {
            mRestartNotifier = restartNotifier;
            object resourceArguments;
            // The display text comes from the engine's resource strings in the fixed category
            // above, so ToString needs no engine afterwards.
            mToString = seqContext.Engine.GetResourceString(RESOURCECATEGORY, "RESTART_NOTIFIER_CLEANUP_TO_STRING", Type.Missing,
                out resourceArguments);
            mDisposed = false;
        }

        public override string ToString()
        {
            return mToString;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls set the notification only once.
            if (mDisposed == false)
            {
                // The third argument is the one passed as notifyOneThread elsewhere in this code;
                // here it is false.
                mRestartNotifier.SetEx(null, null, false, false);
                mDisposed = true;
            }
        }
    }
}
