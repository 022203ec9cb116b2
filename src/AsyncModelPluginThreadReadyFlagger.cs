/*
 * Tracks which synchronization managers are still waiting for a socket's async model plug-in
 * thread to be reported. Adding a manager clears that socket's ready flag on it. A manager that
 * reports its own thread in PrepareSynchronizationManagerForUUTDone removes itself from the list.
 * Dispose marks every manager still listed as ready.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using System.Collections.Generic;

namespace ManagedModelSupport
{
	public class AsyncModelPluginThreadReadyFlagger : IDisposable
	{
		private static readonly string RESOURCECATEGORY = "NI_BATCHCONTROLLERANDSOCKETSYNCHRONIZATION";
		private bool mDisposed;
		private readonly string mToString;
		private List<ControllerAndSocketSynchronizationManager> mOrphanedAsyncModelPluginThreadSyncObjs;
		private readonly int mSocketIndex;

		public AsyncModelPluginThreadReadyFlagger(SequenceContext seqContext, int socketIndex)
		{
			this.mOrphanedAsyncModelPluginThreadSyncObjs = new List<ControllerAndSocketSynchronizationManager>();
			this.mSocketIndex = socketIndex;
			object obj;
			this.mToString = seqContext.Engine.GetResourceString(RESOURCECATEGORY, "ASYNC_THREAD_FLAGGER_TO_STRING", Type.Missing, out obj);
			this.mDisposed = false;
		}

		public override string ToString()
		{
			return this.mToString;
		}

		public void AddAsyncControllerAndSocketSynchronizationManager(SequenceContext seqContext, ControllerAndSocketSynchronizationManager syncObj, int socketIndex)
		{
			this.mOrphanedAsyncModelPluginThreadSyncObjs.Add(syncObj);
			// Registration clears the ready flag, so the controller's MonitorBatchThreads stops no
			// socket until this flagger or the UUT-done path sets the flag again.
			syncObj.SyncObjAddedToThreadReadyFlagger(socketIndex);
		}

		public void RemoveAsyncControllerAndSocketSynchronizationManager(SequenceContext seqContext, ControllerAndSocketSynchronizationManager syncObj)
		{
			this.mOrphanedAsyncModelPluginThreadSyncObjs.Remove(syncObj);
		}

		public void Dispose()
		{
			if (!this.mDisposed)
			{
				foreach (ControllerAndSocketSynchronizationManager orphanedSynObj in this.mOrphanedAsyncModelPluginThreadSyncObjs)
				{
					// Passing a null thread lets MonitorBatchThreads treat this socket as having
					// no thread to wait for, once every active socket is ready.
					orphanedSynObj.AsyncModelPluginThreadIsReady(this.mSocketIndex, null);
				}
				// Dispose works on the list once; the flag prevents a second pass over the nulled
				// list.
				this.mOrphanedAsyncModelPluginThreadSyncObjs = null;
				this.mDisposed = true;
			}
		}
	}
}
