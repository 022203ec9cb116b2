/*
 * Owns a root synchronization manager and any async plug-in managers registered with it, and
 * cleans them all up in one call. CleanupAllControllerAndSocketSynchronizationManagers cleans the
 * registered managers first, then the root, and returns the root's batch status. Dispose runs the
 * same cleanup with calledFromDispose set if it was never called. That flag makes the managers
 * abort or skip waiting instead of blocking.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using System.Collections.Generic;

namespace ManagedModelSupport
{
	public class ControllerAndSocketSynchronizationCleanup : IDisposable
	{
		private static readonly string RESOURCECATEGORY = "NI_BATCHCONTROLLERANDSOCKETSYNCHRONIZATION";
		private bool mDisposed;
		private readonly string mToString;
		/// <summary>
		/// Null after cleanup. With no root, the cleanup call returns an empty status.
		/// </summary>
		private ControllerAndSocketSynchronizationManager mRootSyncObj;
		private List<ControllerAndSocketSynchronizationManager> mOrphanedAsyncModelPluginThreadSyncObjsToCleanup;


		public ControllerAndSocketSynchronizationCleanup(SequenceContext seqContext, ControllerAndSocketSynchronizationManager syncObj)
		{
			this.mOrphanedAsyncModelPluginThreadSyncObjsToCleanup = new List<ControllerAndSocketSynchronizationManager>();
			this.mRootSyncObj = syncObj;
			object obj;
			this.mToString = seqContext.Engine.GetResourceString(RESOURCECATEGORY, "CLEANUP_OBJECT_TO_STRING", Type.Missing, out obj);
			this.mDisposed = false;
		}

		public override string ToString()
		{
			return this.mToString;
		}

		public void AddAsyncControllerAndSocketSynchronizationManagerToCleanupList(ControllerAndSocketSynchronizationManager syncObj)
		{
			this.mOrphanedAsyncModelPluginThreadSyncObjsToCleanup.Add(syncObj);
		}

		public void RemoveAsyncControllerAndSocketSynchronizationManagerFromCleanupList(ControllerAndSocketSynchronizationManager syncObj)
		{
			this.mOrphanedAsyncModelPluginThreadSyncObjsToCleanup.Remove(syncObj);
		}

		public string CleanupAllControllerAndSocketSynchronizationManagers(SequenceContext seqContext, bool calledFromDispose)
		{
			// Returned unchanged when there is no root, for example on a second call.
			string batchStatus = "";

			if (this.mOrphanedAsyncModelPluginThreadSyncObjsToCleanup != null)
			{
				foreach (ControllerAndSocketSynchronizationManager orphanedSynObj in this.mOrphanedAsyncModelPluginThreadSyncObjsToCleanup)
				{
					orphanedSynObj.Cleanup(seqContext, calledFromDispose);
				}
			}
			// Nulling the list and then the root makes a repeated call skip both loops and do
			// nothing further.
			this.mOrphanedAsyncModelPluginThreadSyncObjsToCleanup = null;

			if (this.mRootSyncObj != null)
			{
				// Only the root's status is returned. Statuses from the registered async managers
				// are discarded.
				batchStatus = this.mRootSyncObj.Cleanup(seqContext, calledFromDispose);
			}
			this.mRootSyncObj = null;
			
			// Setting this here means a later Dispose skips cleanup that the caller already ran.
			this.mDisposed = true;
			
			return batchStatus;
		}
		public void Dispose()
		{
			if (!this.mDisposed)
			{
				// If adapter forgot to clean up then clean up here before dispose
				CleanupAllControllerAndSocketSynchronizationManagers(null, true);
				this.mDisposed = true;
			}
		}
	}
}
