using System;
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;
using Xunit;

namespace ManagedModelSupport.Tests
{
    public class SynchronizationTests
    {
        [Fact]
        public void SocketsWaitForTheControllerAndTheBatchPasses()
        {
            Engine engine = Host.NewEngine();
            PropertyObject sockets = Host.NewSocketData(engine, 2);
            List<int> released = new List<int>();
            string batchStatus = null;
            Exception error = Host.Run(engine, context =>
            {
                ControllerAndSocketSynchronizationCleanup cleanup = null;
                ControllerAndSocketSynchronizationManager manager = new ControllerAndSocketSynchronizationManager(context, 2, sockets, false, ref cleanup);
                for (int socketIndex = 0; socketIndex < 2; socketIndex++)
                {
                    int socket = socketIndex;
                    manager.AddSocketExecution(new Execution(engine, socketContext =>
                    {
                        manager.SyncWithController(socketContext, "Start", socket, true);
                        lock (released)
                        {
                            released.Add(socket);
                        }
                    }), socket);
                }
                manager.WaitForTestSockets(context, "Start", true);
                Assert.Empty(released);
                manager.AllowTestSocketsToContinue(context, false, "Start");
                batchStatus = cleanup.CleanupAllControllerAndSocketSynchronizationManagers(context, false);
            });
            Assert.Null(error);
            Assert.Equal(2, released.Count);
            Assert.Equal("Passed", batchStatus);
        }
    }
}
