/*
 * Builds model plug-in configurations in memory and checks what
 * ModelSupport.InitializeModelPluginConfigurationRuntimeData writes into them: the run order of
 * each entry point, the per-socket arrays, and the flags that say whether results may be discarded
 * or disabled. It also checks that TileWindows posts one UI message carrying each socket's
 * execution. NewConfiguration builds the property layout the initializer reads. RunOrder turns
 * each run order's references back into positions in the Plugins array, so the asserts can compare
 * plain index lists. Each test makes its own engine through Host.
 */
using System;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using Xunit;

namespace ManagedModelSupport.Tests
{
    public class ModelSupportTests
    {
        /// <summary>
        /// Each tuple describes one plug-in, stored at the same position in the Plugins array.
        /// Every plug-in gets the same two fixed Base flags. Every entry point name gets its own
        /// empty run order.
        /// </summary>
        private static PropertyObject NewConfiguration(Engine engine, params (bool Enabled, double RunOrder, bool NewThread, bool ProcessOnTheFly, PluginEntryPoints EntryPoints)[] plugins)
        {
            PropertyObject configuration = Host.NewContainer(engine);
            // Both flags start false, so a test can see when the initializer sets them to true.
            configuration.SetValBoolean("RuntimeVariables.CanDiscardResults", 1, false);
            configuration.SetValBoolean("RuntimeVariables.CanDisableResults", 1, false);
            // One empty reference array per name in PluginEntryPoints, so every phase has a run
            // order to fill. This includes phases no plug-in declares, such as End, which the
            // first test expects to stay empty.
            foreach (string phase in Enum.GetNames(typeof(PluginEntryPoints)))
            {
                configuration.SetPropertyObject("RuntimeVariables.RunOrders." + phase, 1, engine.NewPropertyObject(PropertyValueTypes.PropValType_Reference, true, string.Empty, 0));
            }
            // Starts empty. The asserts then check its length to see how many sockets the
            // initializer sized it for.
            configuration.SetPropertyObject("RuntimeVariables.PerSocket", 1, Host.NewContainer(engine, true));
            configuration.SetPropertyObject("Plugins", 1, Host.NewContainer(engine, true));
            PropertyObject pluginArray = configuration.GetPropertyObject("Plugins", 0);
            pluginArray.SetNumElements(plugins.Length, 0);
            for (int index = 0; index < plugins.Length; index++)
            {
                PropertyObject plugin = pluginArray.GetPropertyObjectByOffset(index, 0);
                plugin.SetValBoolean("Base.Enabled", 1, plugins[index].Enabled);
                plugin.SetValNumber("Base.RunOrder", 1, plugins[index].RunOrder);
                plugin.SetValBoolean("Base.NewThread", 1, plugins[index].NewThread);
                // These two flags are true for every plug-in. The on-the-fly test depends on
                // OnTheFlyDisablesNewThread being set.
                plugin.SetValBoolean("Base.UseDefaultNewThreadImplementation", 1, true);
                plugin.SetValBoolean("Base.OnTheFlyDisablesNewThread", 1, true);
                plugin.SetValBoolean("Base.ProcessOnTheFly", 1, plugins[index].ProcessOnTheFly);
                // The flags value is stored as a plain number, so a combination such as Begin |
                // UUTDone becomes the sum of its bits.
                plugin.SetValNumber("Base.RuntimeVariables.PluginEntryPoints", 1, (int)plugins[index].EntryPoints);
                // Each plug-in gets its own empty per-socket array. The first test expects enabled
                // plug-ins to have it resized and disabled ones to keep zero elements.
                plugin.SetPropertyObject("Base.RuntimeVariables.PerSocket", 1, Host.NewContainer(engine, true));
            }
            return configuration;
        }

        // The positions in the Plugins array of the plug-ins in a run order.
        private static int[] RunOrder(PropertyObject configuration, string phase)
        {
            // For each element i of the run order, this finds the first position p whose Plugins
            // element equals the reference at "[i]", compared with ==. If a reference matches no
            // plug-in, First throws InvalidOperationException, and the test fails there.
            PropertyObject plugins = configuration.GetPropertyObject("Plugins", 0);
            PropertyObject runOrder = configuration.GetPropertyObject("RuntimeVariables.RunOrders." + phase, 0);
            return Enumerable.Range(0, runOrder.GetNumElements())
                .Select(i => Enumerable.Range(0, plugins.GetNumElements()).First(p => plugins.GetPropertyObjectByOffset(p, 0) == runOrder.GetValInterface("[" + i + "]", 0)))
                .ToArray();
        }

        [Fact]
        public void RunOrdersSortEnabledPluginsByRunOrderThenPosition()
        {
            // Plug-ins 0 and 2 share this set and run order 2, and differ only in NewThread, so
            // the asserts can show where a new-thread plug-in lands.
            const PluginEntryPoints doneAndBegin = PluginEntryPoints.Begin | PluginEntryPoints.UUTDone | PluginEntryPoints.BatchDone;
            // Plug-in 3 is disabled, and Begin is its only entry point. It appears in no run order
            // below, and its per-socket array stays empty.
            PropertyObject configuration = NewConfiguration(Host.NewEngine(),
                (true, 2, false, false, doneAndBegin),
                (true, 1, false, false, PluginEntryPoints.Begin | PluginEntryPoints.UUTDone),
                (true, 2, true, false, doneAndBegin),
                (false, 0, false, false, PluginEntryPoints.Begin));

            ModelSupport.InitializeModelPluginConfigurationRuntimeData(configuration, 2);

            // Begin holds plug-ins 0, 1 and 2. Plug-in 1 has run order 1, so it comes first. Then
            // plug-ins 0 and 2 tie at run order 2 and are kept in array position order: 1, 0, 2.
            Assert.Equal(new[] { 1, 0, 2 }, RunOrder(configuration, "Begin"));
            // All three enabled plug-ins declare UUTDone. Here plug-in 2, the only one with
            // NewThread set, is expected ahead of 1 and 0.
            Assert.Equal(new[] { 2, 1, 0 }, RunOrder(configuration, "UUTDone"));
            // Only plug-ins 0 and 2 declare BatchDone. Again the new-thread plug-in 2 is expected
            // first.
            Assert.Equal(new[] { 2, 0 }, RunOrder(configuration, "BatchDone"));
            Assert.Empty(RunOrder(configuration, "End"));
            Assert.Equal(2, configuration.GetPropertyObject("RuntimeVariables.PerSocket", 0).GetNumElements());
            Assert.Equal(2, configuration.GetPropertyObject("Plugins[0].Base.RuntimeVariables.PerSocket", 0).GetNumElements());
            Assert.Equal(0, configuration.GetPropertyObject("Plugins[3].Base.RuntimeVariables.PerSocket", 0).GetNumElements());
        }

        [Fact]
        public void OnTheFlyOrderHoldsOnlyProcessOnTheFlyPluginsThatDisableTheirNewThread()
        {
            Engine engine = Host.NewEngine();
            // Plug-in 1 declares OnTheFlyStepResults but does not process on the fly. Plug-in 0
            // has both NewThread and ProcessOnTheFly set.
            PropertyObject configuration = NewConfiguration(engine,
                (true, 3, true, true, PluginEntryPoints.OnTheFlyStepResults | PluginEntryPoints.UUTDone),
                (true, 1, false, false, PluginEntryPoints.OnTheFlyStepResults),
                (true, 2, false, true, PluginEntryPoints.OnTheFlyStepResults),
                (true, 5, true, false, PluginEntryPoints.UUTDone));
            // A plug-in-specific per-socket array is added to plug-in 0 only, to check that the
            // initializer resizes it as well.
            configuration.SetPropertyObject("Plugins[0].PluginSpecific.RuntimeVariables.PerSocket", 1, engine.NewPropertyObject(PropertyValueTypes.PropValType_Number, true, string.Empty, 0));

            ModelSupport.InitializeModelPluginConfigurationRuntimeData(configuration, 3);

            // Plug-in 1 is left out despite its run order of 1, because ProcessOnTheFly is false.
            // Plug-ins 2 and 0 follow by run order: 2, then 3.
            Assert.Equal(new[] { 2, 0 }, RunOrder(configuration, "OnTheFlyStepResults"));
            // Plug-in 3 has run order 5 but is expected before plug-in 0, which has run order 3.
            // This fits plug-in 0's new thread being turned off because it processes on the fly,
            // while plug-in 3 keeps its new thread.
            Assert.Equal(new[] { 3, 0 }, RunOrder(configuration, "UUTDone"));
            Assert.Equal(3, configuration.GetPropertyObject("Plugins[0].PluginSpecific.RuntimeVariables.PerSocket", 0).GetNumElements());
        }

        /// <summary>
        /// Rows give the first plug-in's entry points and on-the-fly setting, then the expected
        /// discard and disable flags. Begin alone allows both. UUTDone allows neither. A plug-in
        /// that processes on the fly after the batch allows discarding but not disabling, with or
        /// without the OnTheFlyStepResults bit.
        /// </summary>
        [Theory]
        [InlineData(PluginEntryPoints.Begin, false, true, true)]
        [InlineData(PluginEntryPoints.UUTDone, false, false, false)]
        [InlineData(PluginEntryPoints.PostBatch | PluginEntryPoints.OnTheFlyStepResults, true, true, false)]
        [InlineData(PluginEntryPoints.PostBatch, true, false, false)]
        public void ResultsCanBeDiscardedOrDisabledOnlyWhenNoPluginNeedsThem(PluginEntryPoints entryPoints, bool processOnTheFly, bool canDiscard, bool canDisable)
        {
            // The second plug-in is disabled but declares UUTDone. In the rows that expect true,
            // its entry point must not count.
            PropertyObject configuration = NewConfiguration(Host.NewEngine(), (true, 0, false, processOnTheFly, entryPoints), (false, 0, false, false, PluginEntryPoints.UUTDone));

            ModelSupport.InitializeModelPluginConfigurationRuntimeData(configuration, 1);

            Assert.Equal(canDiscard, configuration.GetValBoolean("RuntimeVariables.CanDiscardResults", 0));
            Assert.Equal(canDisable, configuration.GetValBoolean("RuntimeVariables.CanDisableResults", 0));
        }

        [Fact]
        public void TileWindowsPostsTheExecutionOfEverySocket()
        {
            Engine engine = Host.NewEngine();
            PropertyObject modelData = Host.NewContainer(engine);
            // TileWindows reads the socket count here and the per-socket executions from the
            // configuration.
            modelData.SetValNumber("ModelOptions.NumTestSockets", 1, 2);
            PropertyObject configuration = NewConfiguration(engine);
            PropertyObject perSocket = configuration.GetPropertyObject("RuntimeVariables.PerSocket", 0);
            perSocket.SetNumElements(2, 0);
            // Empty bodies: these executions only need to exist, so their identity can be compared
            // with what the UI message carries.
            Execution[] executions = { new Execution(engine, context => { }), new Execution(engine, context => { }) };
            perSocket.SetValInterface("[0].Execution", 1, executions[0]);
            perSocket.SetValInterface("[1].Execution", 1, executions[1]);

            // TileWindows needs a SequenceContext, so it runs inside an execution. Null means it
            // threw nothing.
            Assert.Null(Host.Run(engine, context => ModelSupport.TileWindows(context, modelData, configuration)));

            // Exactly one message is expected. Its ActiveXData must hold the same two execution
            // objects, in socket order.
            UIMessage message = Assert.Single(engine.UIMessages);
            Assert.Equal(UIMessageCodes.UIMsg_TileWindows, message.Event);
            PropertyObject windows = (PropertyObject)message.ActiveXData;
            Assert.Equal(2, windows.GetNumElements());
            Assert.Same(executions[0], windows.GetValInterface("[0]", 0));
            Assert.Same(executions[1], windows.GetValInterface("[1]", 0));
        }
    }
}
