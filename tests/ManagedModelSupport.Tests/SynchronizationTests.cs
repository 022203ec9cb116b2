/*
 * Drives ControllerAndSocketSynchronizationManager with one controller execution and one execution
 * per test socket. Entries logged from the socket bodies, together with the socket data and batch
 * objects, show who was released and in what order. RunBatch creates the manager and its cleanup
 * object inside the controller, starts and registers each socket execution, runs the controller
 * body, and disposes the cleanup object when it finishes. It then waits for every socket execution
 * before the asserts run. The remaining tests build the manager themselves when they need async
 * managers, restarts or batch membership.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using Xunit;

namespace ManagedModelSupport.Tests
{
    public class SynchronizationTests
    {
        /// <summary>
        /// One engine for each test instance. Its UIMessages build up over the test, which the last
        /// test allows for when it skips messages.
        /// </summary>
        private readonly Engine mEngine = Host.NewEngine();
        private readonly List<string> mLog = new List<string>();

        private void Log(string entry)
        {
            // Socket bodies run in separate executions and may log at the same time, so adds are
            // serialized on the list itself.
            lock (mLog)
            {
                mLog.Add(entry);
            }
        }

        // Runs a controller execution with a manager over the sockets, and one execution per socket,
        // until all have ended. Leaving the controller body disposes the cleanup object, which aborts
        // sockets still waiting.
        private Exception RunBatch(PropertyObject sockets, Action<SequenceContext, ControllerAndSocketSynchronizationManager, int> socketBody, Action<SequenceContext, ControllerAndSocketSynchronizationManager, ControllerAndSocketSynchronizationCleanup> controllerBody)
        {
            // The array is filled inside the controller body and read after it ends, so the socket
            // executions can be awaited outside it.
            Execution[] socketExecutions = new Execution[sockets.GetNumElements()];
            Exception error = Host.Run(mEngine, context =>
            {
                ControllerAndSocketSynchronizationCleanup cleanup = null;
                // cleanup starts null and is passed by ref. The tests call it right after this
                // line and expect no error, which shows the constructor supplies the object.
                ControllerAndSocketSynchronizationManager manager = new ControllerAndSocketSynchronizationManager(context, socketExecutions.Length, sockets, false, ref cleanup);
                for (int socketIndex = 0; socketIndex < socketExecutions.Length; socketIndex++)
                {
                    // The loop variable is copied so each socket's lambda keeps its own index
                    // rather than the final value of socketIndex.
                    int socket = socketIndex;
                    socketExecutions[socket] = new Execution(mEngine, socketContext => socketBody(socketContext, manager, socket));
                    manager.AddSocketExecution(socketExecutions[socket], socket);
                }
                // The cleanup object is disposed whenever the controller body ends, including when
                // it throws. A test with no explicit release relies on this to stop waiting
                // sockets.
                using (cleanup)
                {
                    controllerBody(context, manager, cleanup);
                }
            });
            // The controller may end before its sockets do. Waiting here makes sure every log
            // entry and state change is in place before the asserts.
            foreach (Execution socketExecution in socketExecutions)
            {
                socketExecution.WaitForEndEx(-1, false, null, null);
            }
            return error;
        }

        /// <summary>
        /// A fresh error record with Occurred false, an empty Msg and Code 0.
        /// WaitAndCheckExecutionStateForAllTestSockets fills it in with the first socket error.
        /// </summary>
        private PropertyObject NewFirstUUTError()
        {
            PropertyObject error = Host.NewContainer(mEngine);
            error.SetValBoolean("Occurred", 1, false);
            error.SetValString("Msg", 1, string.Empty);
            error.SetValNumber("Code", 1, 0);
            return error;
        }

        [Fact]
        public void SocketsWaitForTheControllerAndTheBatchPasses()
        {
            string batchStatus = null;
            Exception error = RunBatch(Host.NewSocketData(mEngine, 2),
                (context, manager, socket) =>
                {
                    manager.SyncWithController(context, "Start", socket, true);
                    Log("released " + socket);
                },
                (context, manager, cleanup) =>
                {
                    manager.WaitForTestSockets(context, "Start", true);
                    // Both sockets are waiting at Start, but neither has logged yet: waiting for
                    // the sockets does not release them.
                    Assert.Empty(mLog);
                    manager.AllowTestSocketsToContinue(context, false, "Start");
                    batchStatus = cleanup.CleanupAllControllerAndSocketSynchronizationManagers(context, false);
                });
            Assert.Null(error);
            Assert.Equal(2, mLog.Count);
            // After a normal release, the cleanup call reports the batch status as Passed.
            Assert.Equal("Passed", batchStatus);
        }

        [Fact]
        public void RequestsWithoutWaitingAreConsumedAndSequentialReleaseRunsOneSocketAtATime()
        {
            Exception error = RunBatch(Host.NewSocketData(mEngine, 2),
                (context, manager, socket) =>
                {
                    // Setup is sent without waiting, so each socket goes straight on to Start. The
                    // controller's Setup wait only has to take these requests.
                    manager.SyncWithController(context, "Setup", socket, false);
                    manager.SyncWithController(context, "Start", socket, true);
                    Log("released " + socket);
                    // The sleep widens the gap between a socket's two log entries, so an
                    // overlapping release of the other socket would show up in the log.
                    System.Threading.Thread.Sleep(50);
                    Log("posted " + socket);
                    manager.SyncWithController(context, "End", socket, false);
                },
                (context, manager, cleanup) =>
                {
                    manager.WaitForTestSockets(context, "Setup", false);
                    manager.WaitForTestSockets(context, "Start", true);
                    // With sequential release set to true, socket 1 is expected to be released
                    // only after socket 0 has logged "posted 0".
                    manager.AllowTestSocketsToContinue(context, true, "Start");
                });
            Assert.Null(error);
            Assert.Equal(new[] { "released 0", "posted 0", "released 1", "posted 1" }, mLog);
        }

        [Fact]
        public void StoppedAndDisabledSocketsDropOutOfTheSyncPoint()
        {
            PropertyObject sockets = Host.NewSocketData(mEngine, 3);
            // Socket 1 is disabled and syncs nothing. Socket 2 terminates without syncing. The
            // controller must still get past Start with only socket 0 present.
            sockets.SetValBoolean("[1].Disabled", 0, true);
            Exception error = RunBatch(sockets,
                (context, manager, socket) =>
                {
                    if (socket == 0)
                    {
                        manager.SyncWithController(context, "Start", socket, true);
                        Log("released " + socket);
                    }
                    else if (socket == 2)
                    {
                        context.Execution.Terminate();
                    }
                },
                (context, manager, cleanup) =>
                {
                    manager.WaitForTestSockets(context, "Start", true);
                    manager.AllowTestSocketsToContinue(context, false, "Start");
                    cleanup.CleanupAllControllerAndSocketSynchronizationManagers(context, false);
                });
            Assert.Null(error);
            Assert.Equal(new[] { "released 0" }, mLog);
            // The socket that terminated itself is expected to be marked as not running.
            Assert.False(sockets.GetValBoolean("[2].Running", 0));
        }

        [Fact]
        public void SocketWithNoExecutionStops()
        {
            PropertyObject sockets = Host.NewSocketData(mEngine, 2);
            Host.Run(mEngine, context =>
            {
                ControllerAndSocketSynchronizationCleanup cleanup = null;
                ControllerAndSocketSynchronizationManager manager = new ControllerAndSocketSynchronizationManager(context, 2, sockets, false, ref cleanup);
                // Only socket 0 gets an execution. The monitor is expected to mark socket 1, which
                // has none, as stopped.
                manager.AddSocketExecution(context.Execution, 0);
                manager.MonitorBatchThreads(false, 0);
            });
            Assert.False(sockets.GetValBoolean("[1].Running", 0));
        }

        /// <summary>
        /// Rows give the socket's request, whether it waits, and the message the controller
        /// execution is expected to throw. A null request means the socket sends nothing and the
        /// controller skips its wait, so the controller only allows End to continue.
        /// </summary>
        [Theory]
        [InlineData("Other", true, "The controller expected the request 'Start' from a test socket, but the test socket sent the request 'Other'.")]
        [InlineData("Start", false, "A test socket sent the request 'Start' with another setting for waiting for the controller than the controller expected.")]
        [InlineData("Start", true, "The test sockets were allowed to continue for the request 'End', but the pending request is 'Start'.")]
        [InlineData(null, true, "The test sockets were allowed to continue for the request 'End', but the pending request is ''.")]
        public void MismatchedRequestsThrowTheirMessages(string socketRequest, bool socketWaits, string message)
        {
            Exception error = RunBatch(Host.NewSocketData(mEngine, 1),
                (context, manager, socket) =>
                {
                    if (socketRequest != null)
                    {
                        manager.SyncWithController(context, socketRequest, socket, socketWaits);
                    }
                },
                (context, manager, cleanup) =>
                {
                    if (socketRequest != null)
                    {
                        manager.WaitForTestSockets(context, "Start", true);
                    }
                    manager.AllowTestSocketsToContinue(context, false, "End");
                });
            // RunBatch returns what the controller body threw, so these messages come from the
            // controller-side calls.
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void RestartingSocketReleasesTheControllerAndRejoinsAtItsFirstSyncPoint()
        {
            using System.Threading.ManualResetEventSlim restart = new System.Threading.ManualResetEventSlim();
            Exception error = RunBatch(Host.NewSocketData(mEngine, 2),
                (context, manager, socket) =>
                {
                    // Both sockets are held until the controller has set up the restart state for
                    // each of them.
                    restart.Wait();
                    if (socket == 0)
                    {
                        // Socket 0 rejoins at Start, its first sync point, and waits there for the
                        // controller.
                        manager.SyncWithControllerAtRestart(context, "Start", socket, true, true);
                        Log("released 0");
                    }
                    else
                    {
                        // Socket 1 never sends a request. The test expects disposing its notifier
                        // to let the controller's wait for socket 1 return, and expects "restart
                        // of 1 ends" to be logged before that happens.
                        using (manager.CreateRestartNotifierCleanup(context, socket))
                        {
                            System.Threading.Thread.Sleep(50);
                            Log("restart of 1 ends");
                        }
                    }
                },
                (context, manager, cleanup) =>
                {
                    manager.InitializeForRestart(context, 0, "Start", true);
                    manager.InitializeForRestart(context, 1, "Start", true);
                    restart.Set();
                    manager.WaitForRestartingTestSocket(context, 0);
                    manager.WaitForRestartingTestSocket(context, 1);
                    Assert.Contains("restart of 1 ends", mLog);
                    manager.WaitForTestSockets(context, "Start", true);
                    // After this, socket 1 counts at Start although it has no pending request. So
                    // AllowTestSocketsToContinue throws the message asserted below, yet socket 0
                    // is still expected to have been released.
                    manager.InitializeForTSRPlaybackRestart(context, 1);
                    manager.AllowTestSocketsToContinue(context, false, "Start");
                });
            Assert.Equal("The controller expected the request 'Start' from a test socket, but the test socket has no pending request.", error.Message);
            Assert.Contains("released 0", mLog);
        }

        [Fact]
        public void BatchEndReleasesDisabledSocketsAndReportsTheFirstErrorAndTheFailedStatusOnce()
        {
            PropertyObject sockets = Host.NewSocketData(mEngine, 3);
            // Socket 2 is disabled. The single-pass release below lets it past Start, and it logs
            // that ContinueTesting is false for it.
            sockets.SetValBoolean("[2].Disabled", 0, true);
            PropertyObject firstUUTError = NewFirstUUTError();
            bool uutTerminated = false;
            bool uutAborted = false;
            string[] batchStatus = new string[2];
            Exception error = RunBatch(sockets,
                (context, manager, socket) =>
                {
                    manager.SyncWithController(context, "Start", socket, true);
                    Log(socket + " continues testing: " + sockets.GetValBoolean("[" + socket + "].ContinueTesting", 0));
                    if (socket == 0)
                    {
                        // Socket 0 fails first. Its message is the one expected in firstUUTError,
                        // even though socket 2 throws later.
                        throw new InvalidOperationException("First failure");
                    }
                    context.Execution.ResultStatus = "failed";
                    if (socket == 1)
                    {
                        // Socket 1 terminates and socket 2 aborts. This sets uutTerminated and
                        // uutAborted.
                        context.Execution.Terminate();
                    }
                    else
                    {
                        context.Execution.Abort();
                        throw new InvalidOperationException("Second failure");
                    }
                },
                (context, manager, cleanup) =>
                {
                    manager.WaitForTestSockets(context, "Start", true);
                    manager.AllowTestSocketsToContinue(context, false, "Start");
                    manager.ReleaseSinglePassDisabledTestSockets(context);
                    manager.WaitAndCheckExecutionStateForAllTestSockets(context, firstUUTError, out uutTerminated, out uutAborted);
                    // The cleanup call is made twice. The status is expected only from the first
                    // call, with Failed because sockets set the failed result, and an empty string
                    // after that.
                    batchStatus[0] = cleanup.CleanupAllControllerAndSocketSynchronizationManagers(context, false);
                    batchStatus[1] = cleanup.CleanupAllControllerAndSocketSynchronizationManagers(context, false);
                });
            Assert.Null(error);
            Assert.Contains("2 continues testing: False", mLog);
            Assert.True(firstUUTError.GetValBoolean("Occurred", 0));
            Assert.Equal("First failure", firstUUTError.GetValString("Msg", 0));
            Assert.True(uutTerminated);
            Assert.True(uutAborted);
            Assert.Equal(new[] { "Failed", string.Empty }, batchStatus);
        }

        [Fact]
        public void DisposingTheCleanupObjectAbortsWaitingSockets()
        {
            Execution socketExecution = null;
            Exception error = RunBatch(Host.NewSocketData(mEngine, 1),
                (context, manager, socket) =>
                {
                    socketExecution = context.Execution;
                    manager.SyncWithController(context, "Start", socket, true);
                },
                (context, manager, cleanup) =>
                {
                    // The controller never allows the socket to continue. Leaving the body
                    // disposes the cleanup object, which is expected to leave the waiting socket
                    // aborting.
                    manager.WaitForTestSockets(context, "Start", true);
                });
            Assert.Null(error);
            socketExecution.GetStates(out ExecutionRunStates runState, out ExecutionTerminationStates termState);
            Assert.Equal(ExecutionTerminationStates.ExecTermState_Aborting, termState);
        }

        [Fact]
        public void AsyncPluginThreadsStopTheirSocketsOnceAllAreReady()
        {
            PropertyObject sockets = Host.NewSocketData(mEngine, 2);
            Thread pluginThread = null;
            // Host.Run returns only after this execution has ended. Its thread stands in as the
            // plug-in thread passed to the UUT Done preparation.
            Host.Run(mEngine, context => pluginThread = context.Thread);
            Assert.Null(RunBatch(sockets, (context, manager, socket) => { },
                (context, manager, rootCleanup) =>
                {
                    // This second manager is built with the async flag set and shares the root
                    // cleanup object passed by ref. The socket bodies are empty, so only the
                    // plug-in side is exercised here.
                    ControllerAndSocketSynchronizationManager asyncManager = new ControllerAndSocketSynchronizationManager(context, 2, sockets, true, ref rootCleanup);
                    AsyncModelPluginThreadReadyFlagger[] flaggers = { new AsyncModelPluginThreadReadyFlagger(context, 0), new AsyncModelPluginThreadReadyFlagger(context, 1) };
                    flaggers[0].AddAsyncControllerAndSocketSynchronizationManager(context, asyncManager, 0);
                    flaggers[1].AddAsyncControllerAndSocketSynchronizationManager(context, asyncManager, 1);
                    asyncManager.PrepareSynchronizationManagerForUUTDone(context, pluginThread, 0, flaggers[0]);
                    asyncManager.MonitorBatchThreads(false, 0);
                    // Socket 0 has a prepared plug-in thread, but the monitor is not expected to
                    // stop it yet.
                    Assert.True(sockets.GetValBoolean("[0].Running", 0));

                    // Disposing socket 1's flagger marks its plug-in thread as ready. After that,
                    // the UUT Done wait is expected to return within 500 ms, with both sockets
                    // stopped.
                    flaggers[1].Dispose();
                    context.AsPropertyObject().SetValInterface("Parameters.ModelPluginConfiguration.RuntimeVariables.OfflineProcessingResultLog", 1, new ResultLog());
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    asyncManager.WaitForTestSockets(context, "UUT Done", false);
                    Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 500);
                    Assert.False(sockets.GetValBoolean("[0].Running", 0));
                    Assert.False(sockets.GetValBoolean("[1].Running", 0));

                    // Without the flag, no cleanup object is returned. With it, the returned
                    // object reports the batch as Passed.
                    Assert.Null(asyncManager.PrepareSynchronizationManagerForBatchDone(context, false, null, sockets, rootCleanup));
                    Assert.Equal("Passed", asyncManager.PrepareSynchronizationManagerForBatchDone(context, true, null, sockets, rootCleanup).CleanupAllControllerAndSocketSynchronizationManagers(context, false));
                }));
        }

        [Fact]
        public void StoppedSocketRefreshesTheBatchDialogAndAFailingRefreshThrows()
        {
            PropertyObject sockets = Host.NewSocketData(mEngine, 1);
            Assert.Null(RunBatch(sockets, (context, manager, socket) => context.Execution.Terminate(),
                (context, manager, cleanup) =>
                {
                    // This waits until the socket has terminated itself, so the monitor calls
                    // below see it as stopped.
                    manager.WaitAndCheckExecutionStateForAllTestSockets(context, NewFirstUUTError(), out bool uutTerminated, out bool uutAborted);
                    // With 0 as the second argument, refreshing the batch dialog fails, and the
                    // message names BUUT_RefreshTestSocketCtrls.
                    Exception refreshError = Assert.ThrowsAny<Exception>(() => manager.MonitorBatchThreads(true, 0));
                    Assert.Contains("BUUT_RefreshTestSocketCtrls", refreshError.Message);

                    // Running is set back to true so the next monitor call has a socket to stop.
                    // With 7 it succeeds and records the terminating state.
                    sockets.SetValBoolean("[0].Running", 0, true);
                    manager.MonitorBatchThreads(true, 7);
                    Assert.False(sockets.GetValBoolean("[0].Running", 0));
                    Assert.Equal((double)ExecutionTerminationStates.ExecTermState_Terminating, sockets.GetValNumber("[0].TermState", 0));
                }));
        }

        [Fact]
        public void RunningSocketsJoinTheBatchUnlessDisabledOrSequentialAndAreToldToStart()
        {
            PropertyObject modelData = Host.NewContainer(mEngine);
            modelData.SetValNumber("ModelOptions.NumTestSockets", 1, 3);
            // Sequential batch mode is on for the first call and off for the second. Socket 1 is
            // disabled for both.
            modelData.SetValBoolean("ModelOptions.SequentialBatchMode", 1, true);
            modelData.SetPropertyObject("TestSockets", 1, Host.NewSocketData(mEngine, 3));
            modelData.SetValBoolean("TestSockets[1].Disabled", 0, true);
            Batch batch = new Batch();
            modelData.SetValInterface("Batch", 1, batch);
            PropertyObject configuration = Host.NewContainer(mEngine);
            configuration.SetPropertyObject("RuntimeVariables.PerSocket", 1, Host.NewContainer(mEngine, true));
            configuration.GetPropertyObject("RuntimeVariables.PerSocket", 0).SetNumElements(3, 0);
            using System.Threading.ManualResetEventSlim endSockets = new System.Threading.ManualResetEventSlim();
            // Executions 0 and 1 block until endSockets is set, so their threads stay alive.
            // Execution 2 is waited for at once, so its socket has an execution that has already
            // ended.
            Execution[] executions = { new Execution(mEngine, context => endSockets.Wait()), new Execution(mEngine, context => endSockets.Wait()), new Execution(mEngine, context => { }) };
            executions[2].WaitForEndEx(-1, false, null, null);
            Thread[] threads = { executions[0].GetThread(0), executions[1].GetThread(0) };
            for (int socketIndex = 0; socketIndex < 3; socketIndex++)
            {
                configuration.SetValInterface("RuntimeVariables.PerSocket[" + socketIndex + "].Execution", 1, executions[socketIndex]);
            }
            // Thread 1 is already in the batch at order 1. The first call shows that sequential
            // mode leaves the batch as it is.
            threads[1].AddToBatch(batch, 1);
            Action addAndRemoveBatchSockets = () => Assert.Null(Host.Run(mEngine, context => ControllerAndSocketSynchronizationManager.AddAndRemoveBatchSockets(context, modelData, configuration)));

            addAndRemoveBatchSockets();
            Assert.Same(threads[1], Assert.Single(batch.Orders).Key);
            modelData.SetValBoolean("ModelOptions.SequentialBatchMode", 0, false);
            addAndRemoveBatchSockets();
            endSockets.Set();

            // With sequential mode off, only thread 0 is expected to remain, at order 0. The
            // disabled socket 1 is removed, and the socket whose execution has ended is not added.
            KeyValuePair<Thread, int> member = Assert.Single(batch.Orders);
            Assert.Same(threads[0], member.Key);
            Assert.Equal(0, member.Value);
            // The first two messages are skipped. The rest must tell socket 0 True and the
            // disabled socket 1 False through StartBatchThread.
            Assert.Equal(new[] { "UIMsg_StartBatchThread 0 True", "UIMsg_StartBatchThread 1 False" }, mEngine.UIMessages.Skip(2).Select(message => message.Event + " " + message.NumericData + " " + message.StringData));
        }
    }
}
