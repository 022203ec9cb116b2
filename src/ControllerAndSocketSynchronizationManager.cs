/*
 * Coordinates one controller thread with the threads of the test sockets in a batch. Socket
 * threads post named requests onto one shared engine queue through SyncWithController, and may
 * then block on their own notification. The controller's WaitForTestSockets drains that queue into
 * per-socket request queues until every active socket has the expected request at the front. It
 * then either pops those requests at once or records the request name so that
 * AllowTestSocketsToContinue can later pop them and set each socket's notification. Socket run
 * state lives in the caller's socket data objects, and MonitorBatchThreads clears Running once a
 * socket's execution or async thread has ended, so finished sockets stop being waited for.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;
using TSSyncLib;

namespace ManagedModelSupport
{
	public class ControllerAndSocketSynchronizationManager
	{
		private static readonly string RESOURCECATEGORY = "NI_BATCHCONTROLLERANDSOCKETSYNCHRONIZATION";

		//////////////////////////////////////////////////////////////////////////////
		// Private Class: SuspendableThreadStateMgr
		//		This is used to manage the thread state of a SequenceContext. It allows
		//		an end-user to implement a custom model that is cancelable if the execution
		//		is waiting on a thread to exit.
		//////////////////////////////////////////////////////////////////////////////
		private class SuspendableThreadStateMgr : IDisposable
		{
			private readonly Thread mThread;
			private readonly bool mPrevState;

			/// <summary>
			/// Marks the context's thread as externally suspended for the life of a using block,
			/// and Dispose restores the saved value, so nested use keeps the outer state. With a
			/// null context nothing is saved and Dispose does nothing.
			/// </summary>
			public SuspendableThreadStateMgr(SequenceContext seqContext)
			{
				this.mThread = null;
				this.mPrevState = false;

				// Some model plug-ins can be called with a null value for SequenceContext
				if (seqContext != null)
				{
					this.mThread = seqContext.Thread;
					this.mPrevState = this.mThread.ExternallySuspended;
					this.mThread.ExternallySuspended = true;
				}
			}

			public void Dispose()
			{
				if (this.mThread != null)
				{
					this.mThread.ExternallySuspended = this.mPrevState;
				}
			}
		}

		//////////////////////////////////////////////////////////////////////////////
		// Objects of class TestSocketData are per-test-socket objects.
		//////////////////////////////////////////////////////////////////////////////
		private class TestSocketData
		{
			/// <summary>
			/// Requests moved here from the shared queue, in arrival order. Only the front entry is
			/// checked against what the controller expects.
			/// </summary>
			public Queue<RequestInfo> PendingRequests;
			/// <summary>
			/// Set by the controller to release this socket's thread when it blocks in
			/// SyncWithController.
			/// </summary>
			public Notification Notifier;
			private PropertyObject mSocketData;
			public Execution Execution;
			/// <summary>
			/// Set at construction and by a restarting socket in SyncWithController. Cleared by
			/// InitializeForRestart and waited on by WaitForRestartingTestSocket.
			/// </summary>
			public Notification RestartNotifier;
			/// <summary>
			/// Written by the flagger and UUT-done paths and read by the controller's monitoring,
			/// so both fields are volatile.
			/// </summary>
			public volatile Thread AsyncModelPluginThread;
			public volatile bool AsyncModelPluginThreadReady;

			public TestSocketData(SequenceContext seqContext, Notification notification, Notification restartNotification, PropertyObject socketData)
			{
				this.PendingRequests = new Queue<RequestInfo>();
				this.Notifier = notification;
				this.RestartNotifier = restartNotification;
				// The restart notifier starts out set, before any socket restarts.
				this.RestartNotifier.SetEx(seqContext, null, false, false);
				this.mSocketData = socketData;
				// Starts true, so a socket that is never added to a flagger never holds up
				// AllAsyncModelPluginThreadsAreReady.
				this.AsyncModelPluginThreadReady = true;
			}

			public bool IsRunning
			{
				get
				{
					// Read from the socket data object on every access and not cached, so values
					// written through SetIsRunning or by the owner of that object are seen at
					// once.
					return this.mSocketData.GetValBoolean("Running", 0);
				}
			}

			public void SetIsRunning(bool isRunning)
			{
				this.mSocketData.SetValBoolean("Running", 0, isRunning);
			}

			public bool IsDisabled
			{
				get
				{
					return this.mSocketData.GetValBoolean("Disabled", 0);
				}
			}

			public bool IsActive
			{
				get
				{
					// Only running, non-disabled sockets take part in syncing. For example,
					// Running true with Disabled true gives false.
					return this.IsRunning && !this.IsDisabled;
				}
			}

			public void SetTermState(ExecutionTerminationStates termState)
			{
				// The enum is stored through its integer value as a number property.
				this.mSocketData.SetValNumber("TermState", 0, (int)termState);
			}

			public void SetContinueTesting(bool continueTesting)
			{
				this.mSocketData.SetValBoolean("ContinueTesting", 0, continueTesting);
			}

			public void UpdateSocketData(PropertyObject socketData)
			{
				// Rebinds this socket to a new data object. Later reads and writes go there.
				this.mSocketData = socketData;
			}

			/// <summary>
			/// Validates only the front request and never dequeues it; callers pop it after this
			/// returns. It throws when the queue is empty, when the front request name differs (%1
			/// gets the expected name and %2 the actual one), or when the front entry's
			/// wait-for-controller flag differs from expectedWaitsForController.
			/// </summary>
			public void ThrowErrorIfTopRequestInvalid(SequenceContext seqContext, string expectedRequest, bool expectedWaitsForController)
			{
				if (this.PendingRequests.Count != 0)
				{
					RequestInfo requestInfo = this.PendingRequests.Peek();
					if (requestInfo.Request != expectedRequest)
					{
						object obj;
						string exceptionMessage = (seqContext.Engine.GetResourceString(RESOURCECATEGORY, "INCORRECT_REQUEST_EXCEPTION", Type.Missing, out obj));
						exceptionMessage = exceptionMessage.Replace("%1", expectedRequest);
						exceptionMessage = exceptionMessage.Replace("%2", requestInfo.Request);
						throw new Exception(exceptionMessage);
					}
					else if (requestInfo.SocketWaitsForController != expectedWaitsForController)
					{
						object obj;
						string exceptionMessage = (seqContext.Engine.GetResourceString(RESOURCECATEGORY, "WAIT_FOR_CONTROLLER_MISMATCH_EXCEPTION", Type.Missing, out obj));
						exceptionMessage = exceptionMessage.Replace("%1", expectedRequest);
						throw new Exception(exceptionMessage);
					}
				}
				else
				{
					object obj;
					string exceptionMessage = (seqContext.Engine.GetResourceString(RESOURCECATEGORY, "NO_PENDING_REQUEST_EXCEPTION", Type.Missing, out obj));
					exceptionMessage = exceptionMessage.Replace("%1", expectedRequest);
					throw new Exception(exceptionMessage);
				}
			}
		}

		//////////////////////////////////////////////////////////////////////////////
		// Objects of class RequestInfo are grouped in a queue per-test-socket.
		//////////////////////////////////////////////////////////////////////////////
		private class RequestInfo
		{
			private readonly string mRequest;
			private readonly bool mSocketWaitsForController;

			public RequestInfo(string request, bool socketWaitsForController)
			{
				this.mRequest = request;
				this.mSocketWaitsForController = socketWaitsForController;
			}

			public bool SocketWaitsForController
			{
				get
				{
					return this.mSocketWaitsForController;
				}
			}

			public string Request
			{
				get
				{
					return this.mRequest;
				}
			}
		}


		private readonly int mNumTestSockets;
		/// <summary>
		/// Shared by all socket threads. Each element is a container with Request, TestSocketIndex
		/// and WaitForController, as built in SyncWithController.
		/// </summary>
		private readonly Queue mTestSocketRequestQueue;
		/// <summary>
		/// Reference-typed property object reused as the dequeue target, so each successful dequeue
		/// overwrites the previous request.
		/// </summary>
		private readonly PropertyObject mControllerRequest;
		/// <summary>
		/// Request names that WaitForTestSockets synced while sockets wait on their notifiers.
		/// AllowTestSocketsToContinue must consume them in the same order.
		/// </summary>
		private readonly Queue<string> mPendingCallsToAllowTestSocketsToContinue;
		private readonly TestSocketData[] mTestSocket;
		/// <summary>
		/// Chooses between tracking socket executions (false) and async plug-in threads (true) in
		/// MonitorBatchThreads and Cleanup.
		/// </summary>
		private readonly bool mIsForAsyncModelPlugin;
		/// <summary>
		/// Makes Cleanup run its body at most once.
		/// </summary>
		private bool mCleanedUp;

		// This function refreshes the socket controls in the Batch UUT dialog.
		[System.Runtime.InteropServices.DllImport("ModelSupport2.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern int BUUT_RefreshTestSocketCtrls(int dialogHandle, int testSocketIndex);

		
		/// <summary>
		/// Builds one TestSocketData per socket, bound to element socketIndex of socketDataArray,
		/// each with its own release and restart notifications. A non-async manager creates the
		/// root cleanup object through the ref parameter only when the caller has none. An async
		/// manager instead joins an existing root's cleanup list, so cleaning the root also cleans
		/// it; with no root object it is registered nowhere.
		/// </summary>
		public ControllerAndSocketSynchronizationManager(SequenceContext seqContext, int numTestSockets, PropertyObject socketDataArray, bool isForAsyncModelPlugin, ref ControllerAndSocketSynchronizationCleanup cleanupObject)
		{
			SyncManager syncManager = seqContext.Engine.GetSyncManager("") as SyncManager;
			this.mNumTestSockets = numTestSockets;

			bool createdNew;
			this.mTestSocketRequestQueue = syncManager.CreateQueue("", -1, out createdNew);

			this.mTestSocket = new TestSocketData[this.mNumTestSockets];
			this.mPendingCallsToAllowTestSocketsToContinue = new Queue<string>();
			this.mIsForAsyncModelPlugin = isForAsyncModelPlugin;
			this.mControllerRequest = seqContext.Engine.NewPropertyObject(PropertyValueTypes.PropValType_Reference, false, "", 0);

			for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex)
			{
				this.mTestSocket[socketIndex] = new TestSocketData(seqContext, syncManager.CreateNotification("", out createdNew), syncManager.CreateNotification("", out createdNew), socketDataArray.GetPropertyObjectByOffset(socketIndex, 0));
			}

			if (!this.mIsForAsyncModelPlugin)
			{
				if (cleanupObject == null)
				{
					cleanupObject = new ControllerAndSocketSynchronizationCleanup(seqContext, this);
				}
			}
			else if (cleanupObject != null)
			{
				cleanupObject.AddAsyncControllerAndSocketSynchronizationManagerToCleanupList(this);
			}

			this.mCleanedUp = false;
		}

		internal void SyncObjAddedToThreadReadyFlagger(int socketIndex)
		{
			// Holds this socket not-ready until AsyncModelPluginThreadIsReady runs for it. Until
			// then, MonitorBatchThreads in async mode stops no socket at all.
			this.mTestSocket[socketIndex].AsyncModelPluginThreadReady = false;
		}

		public void AddSocketExecution(Execution execution, int testSocketIndex)
		{
			this.mTestSocket[testSocketIndex].Execution = execution;
		}

		/// <summary>
		/// Each socket takes the element at its own index in the new array, so the array must have
		/// at least mNumTestSockets elements.
		/// </summary>
		public void UpdateTestSocketData(PropertyObject socketDataArray)
		{
			for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex)
			{
				this.mTestSocket[socketIndex].UpdateSocketData(socketDataArray.GetPropertyObjectByOffset(socketIndex, 0));
			}
		}

		/// <summary>
		/// Records the thread whose end marks the socket finished. A null thread, as the flagger
		/// passes on Dispose, lets the socket be stopped as soon as all sockets are ready.
		/// </summary>
		internal void AsyncModelPluginThreadIsReady(int socketIndex, Thread asyncThread)
		{
			this.mTestSocket[socketIndex].AsyncModelPluginThread = asyncThread;
			this.mTestSocket[socketIndex].AsyncModelPluginThreadReady = true;
		}

		/// <summary>
		/// Inactive sockets are skipped. For example, a disabled socket that is not ready still
		/// lets this return true.
		/// </summary>
		private bool AllAsyncModelPluginThreadsAreReady()
		{
			for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex)
			{
				if (!this.mTestSocket[socketIndex].AsyncModelPluginThreadReady && this.mTestSocket[socketIndex].IsActive)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// A restarting socket's SyncWithController sets the restart notifier instead of posting to
		/// the shared queue. So the socket's queue is cleared and seeded directly with the request
		/// it would have sent, and the controller's next sync finds it there.
		/// </summary>
		public void InitializeForRestart(SequenceContext seqContext, int testSocketIndex, string initialPendingRequest, bool initialPendingRequestWaitsForController)
		{
			this.mTestSocket[testSocketIndex].Notifier.ClearEx(seqContext);
			this.mTestSocket[testSocketIndex].RestartNotifier.ClearEx(seqContext);
			this.mTestSocket[testSocketIndex].PendingRequests.Clear();
			this.mTestSocket[testSocketIndex].PendingRequests.Enqueue(new RequestInfo(initialPendingRequest, initialPendingRequestWaitsForController));
		}

		/// <summary>
		/// Unlike InitializeForRestart, this leaves the restart notifier alone and seeds no
		/// request, so the socket's next request must arrive through the shared queue.
		/// </summary>
		public void InitializeForTSRPlaybackRestart(SequenceContext seqContext, int testSocketIndex)
		{
			this.mTestSocket[testSocketIndex].Notifier.ClearEx(seqContext);
			this.mTestSocket[testSocketIndex].PendingRequests.Clear();
		}

		public RestartNotifierCleanup CreateRestartNotifierCleanup(SequenceContext seqContext, int testSocketIndex)
		{
			return new RestartNotifierCleanup(seqContext, this.mTestSocket[testSocketIndex].RestartNotifier);
		}

		public void WaitForRestartingTestSocket(SequenceContext seqContext, int testSocketIndex)
		{
			WaitResult waitResult;
			// Returns once the restart notifier is set, either by construction or by a restarting
			// socket in SyncWithController.
			this.mTestSocket[testSocketIndex].RestartNotifier.Wait(null, -1, seqContext, true, out waitResult);
		}

		/// <summary>
		/// Rebinds socket data when the batch moves to a new thread or when an offline result log
		/// is given. In a new thread the manager moves from the root's cleanup list to a fresh
		/// cleanup object that the caller then owns. Otherwise it returns null and the root keeps
		/// cleanup duty.
		/// </summary>
		public ControllerAndSocketSynchronizationCleanup PrepareSynchronizationManagerForBatchDone(SequenceContext seqContext, bool inNewThread, ResultLog offlineProcessingResultLog, PropertyObject socketDataArray, ControllerAndSocketSynchronizationCleanup rootCleanupObj)
		{
			if (inNewThread || (offlineProcessingResultLog != null))
			{
				UpdateTestSocketData(socketDataArray);
			}

			if (inNewThread)
			{
				rootCleanupObj.RemoveAsyncControllerAndSocketSynchronizationManagerFromCleanupList(this);
				return new ControllerAndSocketSynchronizationCleanup(seqContext, this);
			}

			return null;
		}

		public void PrepareSynchronizationManagerForUUTDone(SequenceContext seqContext, Thread thread, int socketIndex, AsyncModelPluginThreadReadyFlagger asyncModelPluginThreadReadyFlagger)
		{
			// The real thread is stored before leaving the flagger, so the flagger's Dispose no
			// longer overwrites it with null.
			AsyncModelPluginThreadIsReady(socketIndex, thread);
			asyncModelPluginThreadReadyFlagger.RemoveAsyncControllerAndSocketSynchronizationManager(seqContext, this);
		}

		/// <summary>
		/// Loops until every active socket has waitForRequest at its queue front or the execution
		/// terminates. Each pass either moves one request into a socket queue or times out after a
		/// second and refreshes socket states, so sockets that stop without posting drop out of the
		/// wait.
		/// </summary>
		private void WaitForTestSockets(SequenceContext seqContext, string waitForRequest, bool socketsWaitForController, ResultLog offlineProcessingResultLog)
		{
			PropertyObject terminationMonitor = seqContext.Execution.InitTerminationMonitor();
			bool terminated = false;

			if (offlineProcessingResultLog != null)
			{
				// With offline processing, socket states are refreshed once before the first sync
				// check.
				MonitorBatchThreads();
			}

			// The sync check runs first, so a batch that is already synced returns without a
			// termination check. The check also throws if any active socket's front request does
			// not match.
			while (!AllTestSocketsSyncedForRequest(seqContext, waitForRequest, socketsWaitForController) && !(terminated = seqContext.Execution.GetTerminationMonitorStatus(terminationMonitor, seqContext)))
			{
				int lastRequestTestSocketIndex;
				ProcessNextTestSocketRequest(seqContext, out lastRequestTestSocketIndex);
			}

			// On termination nothing is popped or recorded, so the matched requests stay in the
			// socket queues.
			if (!terminated)
			{
				if (socketsWaitForController)
				{
					// These sockets are blocked on their notifiers. Their requests stay queued
					// until AllowTestSocketsToContinue pops them and releases the sockets.
					this.mPendingCallsToAllowTestSocketsToContinue.Enqueue(waitForRequest);
				}
				else
				{
					// Sockets that do not wait are finished with this request, so it is popped
					// now. Sockets that became inactive keep theirs.
					for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex )
					{
						if (this.mTestSocket[socketIndex].IsActive)
						{
							this.mTestSocket[socketIndex].ThrowErrorIfTopRequestInvalid(seqContext, waitForRequest, socketsWaitForController);
							this.mTestSocket[socketIndex].PendingRequests.Dequeue();
						}
					}
				}
			}
		}

		public void WaitForTestSockets(SequenceContext seqContext, string waitForRequest, bool socketsWaitForController)
		{
			// When the property is missing or does not hold a ResultLog, the private overload gets
			// null and skips its first monitoring pass.
			if (seqContext.AsPropertyObject().Exists("Parameters.ModelPluginConfiguration.RuntimeVariables.OfflineProcessingResultLog", 0))
			{
				WaitForTestSockets(seqContext, waitForRequest, socketsWaitForController, seqContext.AsPropertyObject().GetValInterface("Parameters.ModelPluginConfiguration.RuntimeVariables.OfflineProcessingResultLog", 0) as ResultLog);
			}
			else
			{
				WaitForTestSockets(seqContext, waitForRequest, socketsWaitForController, null);
			}
		}

		/// <summary>
		/// Pumps the shared queue until this socket posts a request, stops running, or the
		/// execution terminates. Requests from other sockets that arrive meanwhile are moved into
		/// their own queues.
		/// </summary>
		private void WaitForTestSocket(SequenceContext seqContext, int testSocketIndex, PropertyObject terminationMonitor)
		{
			// -1 matches no socket, so the loop runs at least once while the socket is running.
			int lastRequestTestSocketIndex = -1;
			while (this.mTestSocket[testSocketIndex].IsRunning && (lastRequestTestSocketIndex != testSocketIndex))
			{
				if (seqContext.Execution.GetTerminationMonitorStatus(terminationMonitor, seqContext))
				{
					break;
				}

				ProcessNextTestSocketRequest(seqContext, out lastRequestTestSocketIndex);
			}
		}

		private void ProcessNextTestSocketRequest(SequenceContext seqContext, out int lastRequestTestSocketIndex)
		{
			// Stays -1 when this pass timed out or failed, so WaitForTestSocket keeps looping.
			lastRequestTestSocketIndex = -1;
			
			// Time out every second to check whether execution is terminating.
			WaitResult waitResult;
			this.mTestSocketRequestQueue.Dequeue(true, true, this.mControllerRequest, 1.0, seqContext, true, out waitResult);
			if (WaitResult.WaitResult_Success == waitResult)
			{
				string request = this.mControllerRequest.GetValString("Request", 0);
				bool socketWaitsForController = this.mControllerRequest.GetValBoolean("WaitForController", 0);
				// The index is stored as a number and truncated to int to select the socket.
				int socketIndex = (int)this.mControllerRequest.GetValNumber("TestSocketIndex", 0);
				lastRequestTestSocketIndex = socketIndex;
				this.mTestSocket[socketIndex].PendingRequests.Enqueue(new RequestInfo(request, socketWaitsForController));
			}
			else if (TSSyncLib.WaitResult.WaitResult_TimeoutOccurred == waitResult)
			{
				// Each timeout refreshes socket run states, so a socket that stopped without
				// posting is no longer waited for.
				MonitorBatchThreads();
			}
		}

		/// <summary>
		/// Returns false at the first active socket with an empty queue and throws on a mismatched
		/// front request. With every socket inactive it returns true.
		/// </summary>
		private bool AllTestSocketsSyncedForRequest(SequenceContext seqContext, string request, bool socketsWaitForController)
		{
			for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex )
			{
				if (this.mTestSocket[socketIndex].IsActive)
				{
					if (this.mTestSocket[socketIndex].PendingRequests.Count != 0)
					{
						// Throw an error if the expected request or sync'ing type doesn't match the top request in the socket's queue.
						this.mTestSocket[socketIndex].ThrowErrorIfTopRequestInvalid(seqContext, request, socketsWaitForController);
					}
					else
					{
						return false;
					}
				}
			}

			return true;
		}

		private void MonitorBatchThreads()
		{
			MonitorBatchThreads(false, 0);
		}

		/// <summary>
		/// In async mode nothing changes until every active socket's thread is ready. After that,
		/// an active socket is stopped if it has no thread or if its thread has ended, which
		/// WaitForEnd with a zero timeout polls. Otherwise a running socket is stopped when its
		/// execution is stopped or missing, its termination state is copied, and the dialog is
		/// refreshed on request.
		/// </summary>
		public void MonitorBatchThreads(bool notifyDialog, int dialogHandle)
		{
			if (this.mIsForAsyncModelPlugin)
			{
				if (AllAsyncModelPluginThreadsAreReady())
				{
					for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex )
					{
						if (this.mTestSocket[socketIndex].IsActive && ((null == this.mTestSocket[socketIndex].AsyncModelPluginThread) || this.mTestSocket[socketIndex].AsyncModelPluginThread.WaitForEnd(0, false, Type.Missing, Type.Missing)))
						{
							this.mTestSocket[socketIndex].SetIsRunning(false);
						}
					}
				}
			}
			else
			{
				for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex)
				{
					// A socket whose Execution is null counts as Stopped/Normal.
					ExecutionRunStates socketExecState = ExecutionRunStates.ExecRunState_Stopped;
					ExecutionTerminationStates socketTermState = ExecutionTerminationStates.ExecTermState_Normal;
					if (this.mTestSocket[socketIndex].Execution != null)
					{
						this.mTestSocket[socketIndex].Execution.GetStates(out socketExecState, out socketTermState);
					}

					if (this.mTestSocket[socketIndex].IsRunning && (ExecutionRunStates.ExecRunState_Stopped == socketExecState))
					{
						this.mTestSocket[socketIndex].SetIsRunning(false);
						this.mTestSocket[socketIndex].SetTermState(socketTermState);

						// Notify the dialog that the socket state has been updated.
						if (notifyDialog && (BUUT_RefreshTestSocketCtrls(dialogHandle, socketIndex) < 0))
						{
							throw new Exception("The Batch UUT Dialog, BUUT_RefreshTestSocketCtrls() function returned an error.");
						}
					}
				}
			}
		}

		/// <summary>
		/// Unless restarting, the request is posted as a new container on the shared queue, waiting
		/// while the queue is full. A restart sets the restart notifier instead, because
		/// InitializeForRestart already seeded the request. If waitForController is true, the
		/// socket then blocks until the controller sets its notifier.
		/// </summary>
		private void SyncWithController(SequenceContext seqContext, string socketRequest, int socketIndex, bool waitForController, bool isRestarting)
		{
			if (!isRestarting)
			{
				PropertyObject request = seqContext.Engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
				request.SetValString("Request", 1, socketRequest);
				request.SetValNumber("TestSocketIndex", 1, socketIndex);
				request.SetValBoolean("WaitForController", 1, waitForController);
				WaitResult waitResult;
				EnqueueResult enqueueResult;
				this.mTestSocketRequestQueue.Enqueue(false, FullQueueOption.FullQueueOption_Wait, request, false, -1, seqContext, true, out waitResult, out enqueueResult);
			}
			else
			{
				this.mTestSocket[socketIndex].RestartNotifier.SetEx(seqContext, null, false, false);
			}

			if (waitForController)
			{
				WaitResult waitResult;
				this.mTestSocket[socketIndex].Notifier.Wait(null, -1, seqContext, true, out waitResult);
			}
		}

		public void SyncWithControllerAtRestart(SequenceContext seqContext, string socketRequest, int socketIndex, bool waitForController, bool isRestarting)
		{
			SyncWithController(seqContext, socketRequest, socketIndex, waitForController, isRestarting);
		}

		public void SyncWithController(SequenceContext seqContext, string socketRequest, int socketIndex, bool waitForController)
		{
			SyncWithController(seqContext, socketRequest, socketIndex, waitForController, false);
		}

		/// <summary>
		/// Must be called with the names WaitForTestSockets recorded, oldest first. An empty record
		/// or a different name throws. The record is dequeued inside the condition, so a mismatched
		/// entry is consumed before the throw.
		/// </summary>
		public void AllowTestSocketsToContinue(SequenceContext seqContext, bool releaseThreadsSequentially, string notifyingRequest)
		{
			// Peeked before that Dequeue so the error message can show the expected name as %1.
			string peekpendingRequest = (this.mPendingCallsToAllowTestSocketsToContinue.Count != 0) ? this.mPendingCallsToAllowTestSocketsToContinue.Peek() : string.Empty;
			if ((0 == this.mPendingCallsToAllowTestSocketsToContinue.Count) || (this.mPendingCallsToAllowTestSocketsToContinue.Dequeue() != notifyingRequest))
			{
				object obj;
				string exceptionMessage = seqContext.Engine.GetResourceString(RESOURCECATEGORY, "ALLOW_SOCKET_CONTINUE_EXCEPTION", Type.Missing, out obj).Replace("%1", peekpendingRequest).Replace("%2", notifyingRequest);
				throw new Exception(exceptionMessage);
			}

			// The controller thread runs above normal priority while releasing sockets. The
			// finally block restores the old priority even if a check throws.
			System.Threading.ThreadPriority prevThreadPriority = System.Threading.Thread.CurrentThread.Priority;
			System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.AboveNormal;
			try
			{
				PropertyObject terminationMonitor = seqContext.Execution.InitTerminationMonitor();
				for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex )
				{
					if (this.mTestSocket[socketIndex].IsActive)
					{
						this.mTestSocket[socketIndex].ThrowErrorIfTopRequestInvalid(seqContext, notifyingRequest, true);
						this.mTestSocket[socketIndex].PendingRequests.Dequeue();
						// Releases the socket blocked in SyncWithController after its request has
						// been validated and popped.
						this.mTestSocket[socketIndex].Notifier.SetEx(seqContext, null, false, true);

						if (releaseThreadsSequentially)
						{
							// Sequential release waits until this socket posts its next request or
							// stops before the next socket is released.
							WaitForTestSocket(seqContext, socketIndex, terminationMonitor);
						}
					}
				}
			}
			finally
			{
				System.Threading.Thread.CurrentThread.Priority = prevThreadPriority;
			}
		}

		/// <summary>
		/// Every disabled socket, running or not, has ContinueTesting cleared and is released.
		/// </summary>
		public void ReleaseSinglePassDisabledTestSockets(SequenceContext seqContext)
		{
			for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex)
			{
				if (this.mTestSocket[socketIndex].IsDisabled)
				{
					// Fake a 'would-have-paused' request so that the Disabled socket has the last call to MonitorAndLockChangesDuringTestExecution(), and therefore the last say in whether results should be disabled.
					this.mTestSocket[socketIndex].SetContinueTesting(false);
					this.mTestSocket[socketIndex].Notifier.SetEx(seqContext, null, false, false);
				}
			}
		}

		/// <summary>
		/// Waits for each socket's execution in index order while the thread is marked externally
		/// suspended. The first execution whose error has Occurred set is copied into
		/// firstUUTError, and each out flag is set if any socket ended terminating or aborting.
		/// Each socket needs an Execution from AddSocketExecution.
		/// </summary>
		public void WaitAndCheckExecutionStateForAllTestSockets(SequenceContext seqContext, PropertyObject firstUUTError, out bool uutTerminated, out bool uutAborted)
		{
			uutTerminated = false;
			uutAborted = false;
			bool uutErrorSet = false;
			using (new SuspendableThreadStateMgr(seqContext))
			{
				for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex )
				{
					this.mTestSocket[socketIndex].Execution.WaitForEndEx(-1, true, Type.Missing, seqContext);

					// If this is the first UUT in a batch with an error, then update the batch results error
					// information with the error from this UUT.
					if (!uutErrorSet && this.mTestSocket[socketIndex].Execution.ErrorObject.GetValBoolean("Occurred", 0))
					{
						firstUUTError.SetValBoolean("Occurred", 0, this.mTestSocket[socketIndex].Execution.ErrorObject.GetValBoolean("Occurred", 0));
						firstUUTError.SetValString("Msg", 0, this.mTestSocket[socketIndex].Execution.ErrorObject.GetValString("Msg", 0));
						firstUUTError.SetValNumber("Code", 0, this.mTestSocket[socketIndex].Execution.ErrorObject.GetValNumber("Code", 0));
						uutErrorSet = true;
					}

					ExecutionRunStates socketExecState;
					ExecutionTerminationStates socketTermState;
					this.mTestSocket[socketIndex].Execution.GetStates(out socketExecState, out socketTermState);
					if ((ExecutionTerminationStates.ExecTermState_Terminating == socketTermState) || (ExecutionTerminationStates.ExecTermState_TerminatingInteractive == socketTermState))
					{
						uutTerminated = true;
					}

					if ((ExecutionTerminationStates.ExecTermState_Aborting == socketTermState) || (ExecutionTerminationStates.ExecTermState_KillingThreads == socketTermState))
					{
						uutAborted = true;
					}
				}
			}
		}

		/// <summary>
		/// Runs its body once; later calls return Passed. The non-async path normally clears
		/// ContinueTesting, releases every socket, waits for each execution, and reports Failed
		/// when any ResultStatus equals Failed, ignoring case; when called from Dispose it aborts
		/// the executions instead. The async path releases every notifier and, unless called from
		/// Dispose, waits for the recorded threads.
		/// </summary>
		public string Cleanup(SequenceContext seqContext, bool calledFromDispose)
		{
			string batchStatus = "Passed";

			if (!this.mCleanedUp)
			{
				if (!this.mIsForAsyncModelPlugin)
				{
					if (!calledFromDispose)
					{
						for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex )
						{
							// ContinueTesting is cleared before the notifier is set, so a released
							// socket already reads false.
							this.mTestSocket[socketIndex].SetContinueTesting(false);
							this.mTestSocket[socketIndex].Notifier.SetEx(seqContext, null, false, false);
						}

						// Wait till the execution needs to release all waiting threads
						using (new SuspendableThreadStateMgr(seqContext))
						{
							for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex )
							{
								if (this.mTestSocket[socketIndex].Execution != null)
								{
									this.mTestSocket[socketIndex].Execution.WaitForEndEx(-1, true, Type.Missing, seqContext);
									if (this.mTestSocket[socketIndex].Execution.ResultStatus.Equals("Failed", StringComparison.OrdinalIgnoreCase))
									{
										batchStatus = "Failed";
									}
								}
							}
						}
					}
					else
					{
						for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex)
						{
							if (this.mTestSocket[socketIndex].Execution != null)
							{
								this.mTestSocket[socketIndex].Execution.Abort();
							}
						}
					}
				}
				else
				{
					for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex )
					{
						// Every socket is released on both paths, so none stays blocked in
						// SyncWithController.
						this.mTestSocket[socketIndex].Notifier.SetEx(seqContext, null, false, false);
					}

					// Wait till the execution needs to release all waiting threads
					if (!calledFromDispose)
					{
						using (new SuspendableThreadStateMgr(seqContext))
						{
							for (int socketIndex = 0; socketIndex < this.mNumTestSockets; ++socketIndex)
							{
								if (this.mTestSocket[socketIndex].AsyncModelPluginThread != null)
								{
									// Sockets whose thread was never recorded, or was recorded as
									// null, are not waited for.
									this.mTestSocket[socketIndex].AsyncModelPluginThread.WaitForEnd(-1, true, Type.Missing, seqContext);
								}
							}
						}
					}
				}

				this.mCleanedUp = true;
			}

			return batchStatus;
		}

		/// <summary>
		/// Reads each socket's Running and Disabled flags from modelData. For a running socket
		/// whose execution thread can be fetched, in non-sequential mode the thread is added to a
		/// null batch, then to the model's batch at its socket index if enabled. Each socket with a
		/// found thread then gets a StartBatchThread UI message carrying its index and True or
		/// False for enabled.
		/// </summary>
		public static void AddAndRemoveBatchSockets(SequenceContext thisContext, PropertyObject modelData, PropertyObject modelPluginConfiguration)
		{

			// Iterate through socket data, if socket is not disable, and is actually running, add to batch and notify running thread that it can start.
			bool isSequentialBatch = modelData.Exists("ModelOptions.SequentialBatchMode", 0) && modelData.GetValBoolean("ModelOptions.SequentialBatchMode", 0);
			int numTestSockets = (int)modelData.GetValNumber("ModelOptions.NumTestSockets", 0);
			int socketIndex = 0;
			string tsrSocketProperty;
			// Each entry holds the socket's thread, its index and whether it is enabled.
			var notUsedSockets = new List<Tuple<Thread, int, bool>>(); 
			Batch batch = modelData.GetValInterface("Batch", 0) as Batch;
				do
				{
					string socketIndexAsString = socketIndex.ToString();
					tsrSocketProperty = ("TestSockets[%1].Running").Replace("%1", socketIndexAsString);
					bool running = modelData.GetValBoolean(tsrSocketProperty, 0);
					tsrSocketProperty = ("TestSockets[%1].Disabled").Replace("%1", socketIndexAsString);
					bool disabled = modelData.GetValBoolean(tsrSocketProperty, 0);
					bool idleFlag = false;
					Thread threadObj = null;
					if (running)
					{
						// For some reason some sockets will have declared that they are running but in fact are not!
						// There are instances where even if you set the thread to IDLE TestStand will not let you add to the batch.
						// Hence the cryptic 'idle flag' below that has to be set to true for a thread to be assumed idle even if TS said otherwise.
						tsrSocketProperty = ("RuntimeVariables.PerSocket[%1].Execution").Replace("%1", socketIndexAsString);
						try
						{
							// A missing or non-Execution property makes GetThread run on null.
							// That exception is caught, so the socket is marked idle and gets no
							// message.
							threadObj = (modelPluginConfiguration.GetValInterface(tsrSocketProperty, 0) as Execution).GetThread(0);
						}
						catch
						{
							idleFlag = true;
						}
						if (!idleFlag)
						{
							if (!isSequentialBatch)
							{
								threadObj.AddToBatch(null, 0);
								if (!disabled)
								{
									threadObj.AddToBatch(batch, socketIndex);
								}
							}
						}
					}
					// The batch threads are sent UI messages with extraInfo set to the string "True" or "False"
					// depending on whether the socket is enabled.
					if (threadObj != null)
					{
						// Sequential-batch and disabled sockets still get a message, as long as
						// their thread was found.
						notUsedSockets.Add(new Tuple<Thread, int, bool>(threadObj, socketIndex, !disabled));
					}
					socketIndex++;
				} while (socketIndex < numTestSockets);

				socketIndex = 0;
				for (; socketIndex < notUsedSockets.Count; socketIndex++)
				{
					// The final flag is true only for the last message posted.
					notUsedSockets[socketIndex].Item1.PostUIMessageEx(UIMessageCodes.UIMsg_StartBatchThread, notUsedSockets[socketIndex].Item2, notUsedSockets[socketIndex].Item3 ? "True" : "False", thisContext, (socketIndex == notUsedSockets.Count - 1) ? true : false);
				}
		
		}
	}
}
