using System;
using System.IO;
using NationalInstruments.TestStand.Interop.API;

namespace ManagedModelSupport.Tests
{
    // Plays the host's part: makes the engine, the model data and the executions.
    static class Host
    {
        public static Engine NewEngine(string niUserPath = "", string sharedUserPath = "")
        {
            return new Engine(niUserPath, sharedUserPath, Path.Combine(AppContext.BaseDirectory, "Language", "English"));
        }

        // Runs the body in a new execution until it ends, and returns what it threw.
        public static Exception Run(Engine engine, Action<SequenceContext> body)
        {
            Exception error = null;
            Execution execution = new Execution(engine, context =>
            {
                try
                {
                    body(context);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            execution.WaitForEndEx(-1, false, null, null);
            return error;
        }

        public static PropertyObject NewContainer(Engine engine, bool asArray = false)
        {
            return engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, asArray, string.Empty, 0);
        }

        // The model's TestSockets array: each socket running, enabled and told to continue testing.
        public static PropertyObject NewSocketData(Engine engine, int numTestSockets)
        {
            PropertyObject sockets = NewContainer(engine, true);
            sockets.SetNumElements(numTestSockets, 0);
            for (int socketIndex = 0; socketIndex < numTestSockets; socketIndex++)
            {
                PropertyObject socket = sockets.GetPropertyObjectByOffset(socketIndex, 0);
                socket.SetValBoolean("Running", 1, true);
                socket.SetValBoolean("Disabled", 1, false);
                socket.SetValNumber("TermState", 1, 0);
                socket.SetValBoolean("ContinueTesting", 1, true);
            }
            return sockets;
        }
    }
}
