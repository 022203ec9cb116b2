/*
 * Runs one batch from the command line: the first argument is the number of test sockets, and any
 * later arguments are indexes of sockets to disable. Main builds the shared model data, starts a
 * controller execution and waits for it. The controller starts one execution per socket and
 * registers each with a ControllerAndSocketSynchronizationManager. It then meets the sockets at
 * each name in SyncPoints in turn, while every socket calls SyncWithController with the same
 * names. The exit code is 1 for bad usage or a controller error, else 0.
 */
using System;
using System.IO;
using ManagedModelSupport;
using NationalInstruments.TestStand.Interop.API;

namespace BatchExample
{
    // Plays the host's part for one batch: a controller execution and one execution per test socket.
    static class Program
    {
        /// <summary>
        /// RunController and RunSocket both walk this array in the same order, so each controller
        /// step pairs up with a socket step of the same name.
        /// </summary>
        static readonly string[] SyncPoints = { "Start", "End" };

        static int Main(string[] args)
        {
            int numTestSockets = 0;
            // This rejects no argument, a non-number, and a count of zero or less; because of the
            // || order, TryParse runs only when args[0] exists.
            if (args.Length == 0 || !int.TryParse(args[0], out numTestSockets) || numTestSockets <= 0)
            {
                Console.WriteLine("Usage: BatchExample <number of sockets> [index of a disabled socket ...]");
                return 1;
            }

            Engine engine = new Engine(Path.GetTempPath(), Path.GetTempPath(), Path.Combine(AppContext.BaseDirectory, "Language", "English"));
            PropertyObject modelData = engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, string.Empty, 0);
            modelData.SetValNumber("ModelOptions.NumTestSockets", 1, numTestSockets);
            // TestSockets is made as an array (asArray true) and inserted with option 1.
            // SetNumElements then gives it one empty container per socket, which is why each flag
            // below is created with option 1.
            modelData.SetPropertyObject("TestSockets", 1, engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, true, string.Empty, 0));
            PropertyObject testSockets = modelData.GetPropertyObject("TestSockets", 0);
            testSockets.SetNumElements(numTestSockets, 0);
            for (int socketIndex = 0; socketIndex < numTestSockets; socketIndex++)
            {
                PropertyObject socket = testSockets.GetPropertyObjectByOffset(socketIndex, 0);
                socket.SetValBoolean("Running", 1, true);
                // The search starts at args[1], so the socket count itself never disables a
                // socket. With "3 1", args is {"3","1"}: socket 1 is found at index 1 and is
                // disabled, while sockets 0 and 2 get -1. The match is exact text, so "01"
                // disables nothing.
                socket.SetValBoolean("Disabled", 1, Array.IndexOf(args, socketIndex.ToString(), 1) > 0);
                socket.SetValNumber("TermState", 1, 0);
                socket.SetValBoolean("ContinueTesting", 1, true);
            }

            // The controller body runs on the execution's own thread. WaitForEndEx with -1 and no
            // calling context waits without a time limit or a termination check.
            Execution controller = new Execution(engine, context => RunController(context, modelData));
            controller.WaitForEndEx(-1, false, null, null);
            // Only an exception thrown out of RunController lands in the controller's ErrorObject.
            // A socket's failure stays in that socket's execution and shows up as its printed
            // result status.
            if (controller.ErrorObject.GetValBoolean("Occurred", 0))
            {
                Console.WriteLine("Error: " + controller.ErrorObject.GetValString("Msg", 0));
                return 1;
            }
            return 0;
        }

        static void RunController(SequenceContext context, PropertyObject modelData)
        {
            int numTestSockets = (int)modelData.GetValNumber("ModelOptions.NumTestSockets", 0);
            PropertyObject testSockets = modelData.GetPropertyObject("TestSockets", 0);
            ControllerAndSocketSynchronizationCleanup cleanup = null;
            // The manager gets the same count and TestSockets array that Main filled in. cleanup
            // is passed by ref and is the object the final batch status line calls.
            ControllerAndSocketSynchronizationManager manager = new ControllerAndSocketSynchronizationManager(context, numTestSockets, testSockets, false, ref cleanup);
            Execution[] sockets = new Execution[numTestSockets];
            for (int socketIndex = 0; socketIndex < numTestSockets; socketIndex++)
            {
                // This copies the loop variable so each lambda captures its own index; capturing
                // socketIndex itself would let a later-running body see a changed value.
                int socket = socketIndex;
                sockets[socket] = new Execution(context.Engine, socketContext => RunSocket(socketContext, manager, testSockets.GetPropertyObjectByOffset(socket, 0), socket));
                // Each execution is registered under the same index that its RunSocket later
                // passes to SyncWithController.
                manager.AddSocketExecution(sockets[socket], socket);
            }

            foreach (string syncPoint in SyncPoints)
            {
                // For each name, the controller waits for the sockets and then lets them continue,
                // in that order, before it moves to the next name.
                manager.WaitForTestSockets(context, syncPoint, true);
                manager.AllowTestSocketsToContinue(context, false, syncPoint);
                for (int socketIndex = 0; socketIndex < numTestSockets; socketIndex++)
                {
                    PropertyObject socket = testSockets.GetPropertyObjectByOffset(socketIndex, 0);
                    // This prints only sockets whose Running flag is set and whose Disabled flag
                    // is clear when read here, so with "3 1" the lines name sockets 0 and 2.
                    if (socket.GetValBoolean("Running", 0) && !socket.GetValBoolean("Disabled", 0))
                    {
                        Console.WriteLine("Sync point " + syncPoint + ": released socket " + socketIndex);
                    }
                }
            }

            manager.ReleaseSinglePassDisabledTestSockets(context);
            // firstUUTError has the same Occurred, Msg and Code fields as an execution's
            // ErrorObject and starts as no error; both out results of the call are discarded.
            PropertyObject firstUUTError = context.Engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, string.Empty, 0);
            firstUUTError.SetValBoolean("Occurred", 1, false);
            firstUUTError.SetValString("Msg", 1, string.Empty);
            firstUUTError.SetValNumber("Code", 1, 0);
            manager.WaitAndCheckExecutionStateForAllTestSockets(context, firstUUTError, out _, out _);
            for (int socketIndex = 0; socketIndex < numTestSockets; socketIndex++)
            {
                // ResultStatus stays "Passed" unless the socket body threw ("Error") or RunSocket
                // set it to "Skipped".
                Console.WriteLine("Socket " + socketIndex + ": " + sockets[socketIndex].ResultStatus);
            }
            Console.WriteLine("Batch status: " + cleanup.CleanupAllControllerAndSocketSynchronizationManagers(context, false));
        }

        // A disabled socket is released by ReleaseSinglePassDisabledTestSockets, which tells it to stop testing.
        static void RunSocket(SequenceContext context, ControllerAndSocketSynchronizationManager manager, PropertyObject socket, int socketIndex)
        {
            foreach (string syncPoint in SyncPoints)
            {
                manager.SyncWithController(context, syncPoint, socketIndex, true);
                // Main sets ContinueTesting to true, so a socket stops early only when the flag
                // has been cleared by the time it returns from a sync point; it then skips any
                // remaining names.
                if (!socket.GetValBoolean("ContinueTesting", 0))
                {
                    context.Execution.ResultStatus = "Skipped";
                    return;
                }
            }
        }
    }
}
