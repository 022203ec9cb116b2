using System;
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;

namespace ManagedModelSupport
{
    // Class is used to keep track of the plug-in along with it's position in the list of enabled plugins.
    // It is used to create a stable sort when calculating the run order.
    class PluginPlusIndex
    {
        public PropertyObject ModelPlugin;
        public int Index;

        /// <summary>
        /// Index records the position in the enabled list and breaks ties between equal run orders.
        /// </summary>
        public PluginPlusIndex(PropertyObject modelPlugin, int index)
        {
            ModelPlugin = modelPlugin;
            Index = index;
        }

        /// <summary>
        /// Compares the run order value within two plugins.  If required a comparison of the relative plugin positions will also occur.
        /// </summary>
        /// <param name="x">plugin x</param>
        /// <param name="y">plugin y</param>
        /// <returns>Returns 1 if x is greater than y, -1 if x is less than y, else 0.</returns>
        public static int Compare(PluginPlusIndex x, PluginPlusIndex y)
        {
            double xRunOrder = x.ModelPlugin.GetValNumber("Base.RunOrder", 0);
            double yRunOrder = y.ModelPlugin.GetValNumber("Base.RunOrder", 0);
            if (xRunOrder > yRunOrder)
            { return 1; }
            if (xRunOrder < yRunOrder)
            { return -1; }
            if (x.Index > y.Index)
            { return 1; }
            if (x.Index < y.Index)
            { return -1; }
            return 0;
        }

        /// <summary>
        /// Determines if the plugin is marked as asynchronous.  For a plugin to be marked as asynchronous, it has to run in a new thread
        /// using the default new thread implementation, and on-the-fly processing must not disable the new thread.
        /// </summary>
        /// <param name="modelPlugin">model plugin</param>
        /// <returns>Returns true if the plugin is asynchronous.</returns>
        private static bool IsAsync(PropertyObject modelPlugin)
        {
            // Example: NewThread and the default implementation are set, and
            // OnTheFlyDisablesNewThread is true. The plugin counts as async only while
            // ProcessOnTheFly is false.
            return modelPlugin.GetValBoolean("Base.NewThread", 0) &&
                modelPlugin.GetValBoolean("Base.UseDefaultNewThreadImplementation", 0) &&
                (modelPlugin.GetValBoolean("Base.OnTheFlyDisablesNewThread", 0) == false ||
                modelPlugin.GetValBoolean("Base.ProcessOnTheFly", 0) == false);
        }

        /// <summary>
        /// Compares the run order value within two plugins.  If required a comparison of the relative plugin positions will also occur.  Lastly
        /// the async status will be compared.  If one plugin is async and the other is not the non-async plug-in is greater in run order.
        /// </summary>
        /// <param name="x">plugin x</param>
        /// <param name="y">plugin y</param>
        /// <returns>Returns1 if x is greater than y, -1 if x is less than y, else 0.</returns>
        public static int CompareAsync(PluginPlusIndex x, PluginPlusIndex y)
        {
            bool xIsAsync = IsAsync(x.ModelPlugin);
            bool yIsAsync = IsAsync(y.ModelPlugin);
            // x is not async and y is return 1
            if (yIsAsync && xIsAsync==false)
            { return 1; }
            // y is not async and x is return -1
            if (xIsAsync && yIsAsync==false)
            { return -1; }
            return Compare(x, y);
        }
    }

    public class ModelSupport
    {
        /// <summary>
        /// Tiles all open windows of the application.
        /// </summary>
        /// <param name="sequenceContext">The SequenceContext of the calling Sequence.</param>
        /// <param name="modelData">The ModelData parameter passed in to every plugin.</param>
        /// <param name="modelPluginConfiguration">The ModelPluginConfiguration parameter passed to the TSModelOptions_ConfigurePlugins sequence.</param>
        public static void TileWindows(SequenceContext sequenceContext, PropertyObject modelData, PropertyObject modelPluginConfiguration)
        {
            // The reference array holds one Execution per socket and is passed with the tile
            // message.
            PropertyObject mainWindows=((IEngine)sequenceContext.Engine).NewPropertyObject(PropertyValueTypes.PropValType_Reference, true, string.Empty, 0);
            int numberOfSockets = (int)modelData.GetValNumber("ModelOptions.NumTestSockets", 0);
            // The array is sized from NumTestSockets. PerSocket must have at least that many
            // elements, or the offset lookup fails.
            mainWindows.SetNumElements(numberOfSockets, 0);
            PropertyObject runtimePerSocket = modelPluginConfiguration.GetPropertyObject("RuntimeVariables.PerSocket", 0);
            for (int i = 0; i < numberOfSockets; i++)
            {
                mainWindows.SetValInterfaceByOffset(i, 0, runtimePerSocket.GetPropertyObjectByOffset(i, 0).GetValInterface("Execution", 0));
            }
            sequenceContext.Thread.PostUIMessageEx(UIMessageCodes.UIMsg_TileWindows, 0.0, string.Empty, mainWindows, false);
        }

        /// <summary>
        /// Extracts plugins that contain a particular entry point.
        /// </summary>
        /// <param name="plugins">The list of plugins.</param>
        /// <param name="entryPoint">The entry point to extract.</param>
        /// <returns>Returns the list of plugins that contain the specified entry point.</returns>
        private static List<PropertyObject> GetPluginsWithEntryPoint(List<PropertyObject> plugins, PluginEntryPoints entryPoint)
        {
            List<PropertyObject> localPlugins = new List<PropertyObject>();
            foreach (PropertyObject modelPlugin in plugins)
            {
                // The test is a bitwise mask, so a plugin that hooks several entry points matches
                // each of them.
                if (((int)modelPlugin.GetValNumber("Base.RuntimeVariables.PluginEntryPoints", 0) & (int)entryPoint) != 0)
                {
                    localPlugins.Add(modelPlugin);
                }
            }

            return localPlugins;
        }

        /// <summary>
        /// Converts the list to <see cref="PluginPlusIndex"></see> objects to a list of plugins.
        /// </summary>
        /// <param name="pluginPlusIndexList">The plugin plus index list to convert.</param>
        /// <returns>Return the converted list of plugins.</returns>
        private static List<PropertyObject> ToPluginList(List<PluginPlusIndex> pluginPlusIndexList)
        {
            List<PropertyObject> plugins = new List<PropertyObject>();
            foreach (PluginPlusIndex pluginPlusIndex in pluginPlusIndexList)
            {
                plugins.Add(pluginPlusIndex.ModelPlugin);
            }
            return plugins;
        }

        /// <summary>
        /// Sets the run order for a given entry point
        /// </summary>
        /// <param name="runOrders">This is a reference to the run order property object in the ModelPluginConfiguration parameter.</param>
        /// <param name="plugins">List of plugins to examine.</param>
        /// <param name="entryPoint">The enumeration field corresponding to the entry point.</param>
        /// <param name="arrayName">The array name corresponding to the entry point.</param>
        private static void SetRunOrder(PropertyObject runOrders, List<PropertyObject> plugins, PluginEntryPoints entryPoint, string arrayName)
        {
            // The named array is always resized to match, so on each call it is emptied and
            // refilled. With no matching plugin it ends up with zero elements.
            PropertyObject runOrder = runOrders.GetPropertyObject(arrayName, 0);
            List<PropertyObject> enabledHooked = GetPluginsWithEntryPoint(plugins, entryPoint);
            int size = enabledHooked.Count;
            runOrder.SetNumElements(size, 0);
            for (int i = 0; i < size; i++)
            {
                runOrder.SetValInterfaceByOffset(i, 0, enabledHooked[i]);
            }
        }

        /// <summary>
        /// Calculates whether or not it is safe to discard or disable results based on various settings
        /// in a plugin.  If one plugin processes results at the end of a UUT or batch without on-the-fly processing
        /// <c>CanDiscardResults</c> is set to false.
        /// If any one plugin requires a non-disabled step result <c>CanDisableResults</c> is set to false.
        /// </summary>
        /// <param name="modelPluginConfiguration">The ModelPluginConfiguration parameter.</param>
        /// <param name="enabledPlugins">List of enabled plugins.</param>
        /// <seealso cref="ModelPluginConfiguration"/>
        private static void ComputeDiscardingAndDisablingOfResults(PropertyObject modelPluginConfiguration, List<PropertyObject> enabledPlugins)
        {
            bool doNotDisableResults = true;
            bool doNotDiscardResults = true;
            // These entry points see the collected results only after a UUT or batch ends.
            PluginEntryPoints batchProcess = PluginEntryPoints.UUTDone | PluginEntryPoints.BatchDone | PluginEntryPoints.PostUUT | PluginEntryPoints.PostBatch;
            foreach (PropertyObject modelPlugin in enabledPlugins)
            {
                PluginEntryPoints pluginEntryPoints = (PluginEntryPoints)modelPlugin.GetValNumber("Base.RuntimeVariables.PluginEntryPoints", 0);
                // On-the-fly processing counts only if the plugin also hooks OnTheFlyStepResults.
                bool processOnTheFly = modelPlugin.GetValBoolean("Base.ProcessOnTheFly", 0) &&
                 (pluginEntryPoints & PluginEntryPoints.OnTheFlyStepResults) != 0;
                // Any plugin that reads results, on the fly or at the end, stops results from
                // being disabled.
                if ((pluginEntryPoints & (PluginEntryPoints.OnTheFlyStepResults | batchProcess)) != 0)
                {
                    doNotDisableResults = false;
                }
                // Results can still be discarded when an end-of-UUT plugin already handled them on
                // the fly.
                if ((pluginEntryPoints & batchProcess) != 0 && processOnTheFly == false)
                {
                    doNotDiscardResults = false;
                }
            }
            modelPluginConfiguration.SetValBoolean("RuntimeVariables.CanDiscardResults", 0, doNotDiscardResults);
            modelPluginConfiguration.SetValBoolean("RuntimeVariables.CanDisableResults", 0, doNotDisableResults);
        }
                

        /// <summary>
        /// Calculates the run order for all Phase Entry Points.
        /// </summary>
        /// <param name="modelPluginConfiguration">The ModelPluginConfiguration parameter.</param>
        /// <param name="enabledPlugins">List of enabled plugins.</param>
        /// <seealso cref="ModelPluginConfiguration"/>
        private static void ComputeEntryPointRunOrders(PropertyObject modelPluginConfiguration, List<PropertyObject> enabledPlugins)
        {
            // Only plugins with ProcessOnTheFly enabled join this list. Index counts only those
            // plugins, so it stays a tie-breaker within the list.
            List<PluginPlusIndex> otfPlugins = new List<PluginPlusIndex>();
            int index = 0;
            foreach (PropertyObject modelPlugin in enabledPlugins)
            {
                if (modelPlugin.GetValBoolean("Base.ProcessOnTheFly", 0) == true)
                {
                    otfPlugins.Add(new PluginPlusIndex(modelPlugin, index++));
                }
            }
            // Sort the plugins by run order
            otfPlugins.Sort(PluginPlusIndex.Compare);

            List<PluginPlusIndex> syncPlugins = new List<PluginPlusIndex>();
            List<PluginPlusIndex> asyncPlugins = new List<PluginPlusIndex>();
            index = 0;
            foreach (PropertyObject modelPlugin in enabledPlugins)
            {
                // Each list gets its own wrapper for the same plugin, so the two sorts do not
                // affect each other.
                syncPlugins.Add(new PluginPlusIndex(modelPlugin, index));
                asyncPlugins.Add(new PluginPlusIndex(modelPlugin, index));
                index++;
            }
            // Sync plugins should be sorted by the run number.
            syncPlugins.Sort(PluginPlusIndex.Compare);
            // Async plugins should be sorted by the run number first and potentially an async status compare.
            asyncPlugins.Sort(PluginPlusIndex.CompareAsync);

            List<PropertyObject> synched = ToPluginList(syncPlugins);
            List<PropertyObject> async = ToPluginList(asyncPlugins);

            // The done phases, UUTDone and BatchDone, use the async-first order, so plugins that
            // start new threads are launched before the synchronous ones run. Every other phase
            // uses plain run order.
            PropertyObject runOrder = modelPluginConfiguration.GetPropertyObject("RuntimeVariables.RunOrders", 0);
            SetRunOrder(runOrder, synched, PluginEntryPoints.Begin, "Begin");
            SetRunOrder(runOrder, synched, PluginEntryPoints.PreBatch, "PreBatch");
            SetRunOrder(runOrder, synched, PluginEntryPoints.BatchStart, "BatchStart");
            SetRunOrder(runOrder, synched, PluginEntryPoints.PreUUT, "PreUUT");
            SetRunOrder(runOrder, synched, PluginEntryPoints.UUTStart, "UUTStart");
            // The on-the-fly order contains only plugins with ProcessOnTheFly set. SetRunOrder
            // then keeps only those that hook OnTheFlyStepResults.
            SetRunOrder(runOrder, ToPluginList(otfPlugins), PluginEntryPoints.OnTheFlyStepResults, "OnTheFlyStepResults");
            SetRunOrder(runOrder, async, PluginEntryPoints.UUTDone, "UUTDone");
            SetRunOrder(runOrder, synched, PluginEntryPoints.PostUUT, "PostUUT");
            SetRunOrder(runOrder, async, PluginEntryPoints.BatchDone, "BatchDone");
            SetRunOrder(runOrder, synched, PluginEntryPoints.PostBatch, "PostBatch");
            SetRunOrder(runOrder, synched, PluginEntryPoints.End, "End");
        }

        /// <summary>
        /// Resizes per socket arrays in all enabled plugins based on the number of sockets.
        /// </summary>
        /// <param name="modelPluginConfiguration">The ModelPluginConfiguration parameter.</param>
        /// <param name="enabledPlugins">List of enabled plugins.</param>
        /// <param name="numberOfSockets">The number of test sockets.</param>
        private static void ResizePerSocketArrays(PropertyObject modelPluginConfiguration, List<PropertyObject> enabledPlugins, int numberOfSockets)
        {
            PropertyObject runtimePerSocket = modelPluginConfiguration.GetPropertyObject("RuntimeVariables.PerSocket", 0);
            // Only enabled plugins are resized. PluginSpecific per-socket arrays are optional, so
            // their existence is checked first.
            runtimePerSocket.SetNumElements(numberOfSockets, 0);
            foreach (PropertyObject modelPlugin in enabledPlugins)
            {
                PropertyObject baseRunPerSocket = modelPlugin.GetPropertyObject("Base.RuntimeVariables.PerSocket", 0);
                baseRunPerSocket.SetNumElements(numberOfSockets, 0);
                if (modelPlugin.Exists("PluginSpecific.RuntimeVariables.PerSocket", 0))
                {
                    PropertyObject pluginSpecificPerSocket = modelPlugin.GetPropertyObject("PluginSpecific.RuntimeVariables.PerSocket", 0);
                    pluginSpecificPerSocket.SetNumElements(numberOfSockets, 0);
                }
            }
        }

        /// <summary>
        /// Initializes the model plugin configuration property object with runtime data.
        /// </summary>
        /// <param name="modelPluginConfiguration">Saved copy of the model plugin configuration.</param>
        /// <param name="numberOfSockets">The number of test sockets.</param>
        public static void InitializeModelPluginConfigurationRuntimeData(
            PropertyObject modelPluginConfiguration, int numberOfSockets)
        {
            PropertyObject plugins = modelPluginConfiguration.GetPropertyObject("Plugins", 0);
            int pluginSize = (int)plugins.GetNumElements();
            List<PropertyObject> enabledPlugins = new List<PropertyObject>();

            // Collect enabled plugins
            for (int i = 0; i < pluginSize; i++)
            {
                PropertyObject modelPlugin = plugins.GetPropertyObjectByOffset(i, 0);
                if (modelPlugin.GetValBoolean("Base.Enabled", 0) == true)
                {
                    enabledPlugins.Add(modelPlugin);
                }
            }
            // The enabled list is built once, in Plugins array order. That order supplies the
            // tie-break Index in every run order sort.
            ComputeDiscardingAndDisablingOfResults(modelPluginConfiguration, enabledPlugins);
            ComputeEntryPointRunOrders(modelPluginConfiguration, enabledPlugins);
            ResizePerSocketArrays(modelPluginConfiguration, enabledPlugins, numberOfSockets);
        }
    }
}
