/*
 * Loads model plugin sequence files by relative path, looking first under the shared user
 * ModelPlugins folder and then under the NI user one. Each loaded file is kept with a bit mask of
 * which "Model Plugin - ..." sequences it contains, and every successful lookup ORs that mask into
 * a running union. AddItem is the entry point: a cache miss loads and records the file, a hit
 * reuses the record. PlugInSupportsEntryPoint only reads records AddItem created, and Dispose
 * releases every cached file back to the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.TestStand.Interop.API;

namespace ManagedModelSupport
{
    /// <summary>
    /// Pairs a loaded sequence file with the path it was loaded from and its entry point mask,
    /// built once per cache miss.
    /// </summary>
    class SequenceFileRecord
    {
        public SequenceFile SequenceFile;
        public String AbsolutePath;
        public PluginEntryPoints PluginEntryPoints;

        public SequenceFileRecord(String absolutePath,SequenceFile sequenceFile)
        {
            SequenceFile = sequenceFile;
            AbsolutePath = absolutePath;
            // Starts from no flags and ORs in one flag per sequence name found; absent names leave
            // their bit clear. A file holding only "Model Plugin - Begin" and "Model Plugin - End"
            // gets Begin|End = 8|8192 = 8200.
            this.PluginEntryPoints = PluginEntryPoints.NoEntryPoints;
            if (sequenceFile.SequenceNameExists("Model Plugin - Configure Standard Options") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.ConfigureStandardOptions;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Configure Additional Options") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.ConfigureAdditionalOptions;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Begin") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.Begin;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Pre Batch") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.PreBatch;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Batch Start") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.BatchStart;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Pre UUT") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.PreUUT;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - UUT Start") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.UUTStart;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - OnTheFly Step Results") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.OnTheFlyStepResults;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - UUT Done") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.UUTDone;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Post UUT") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.PostUUT;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - End") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.End;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Initialize") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.Initialize;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Batch Done") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.BatchDone;
            }
            if (sequenceFile.SequenceNameExists("Model Plugin - Post Batch") == true)
            {
                this.PluginEntryPoints |= PluginEntryPoints.PostBatch;
            }
        }
    }
    /// <summary>
    /// It caches all SequenceFile objects of the plugins.
    /// </summary>
    public class SequenceFileCache:IDisposable
    {
        Engine mEngine=null;
        
        /// <summary>
        /// Union of the masks returned by every successful AddItem, cache hits included; nothing in
        /// the class clears it.
        /// </summary>
        PluginEntryPoints mAllPluginEntryPoints;

        public PluginEntryPoints AllPluginEntryPoints
        {
            get
            {
                return this.mAllPluginEntryPoints;
            }
        }
        
        /// <summary>
        /// Keyed by the relative path exactly as passed in; the default string comparer is
        /// case-sensitive ordinal, so two spellings of one file load and cache it twice.
        /// </summary>
        Dictionary<string, SequenceFileRecord> mSequenceFileRecords=new Dictionary<string,SequenceFileRecord>();
        String mPublicComponentsPath = null;
        String mNIComponentsPath = null;

        /// <summary>
        /// Constructs the SequenceFileCache object.
        /// </summary>
        /// <param name="engine">This is the TestStand engine.</param>
        public SequenceFileCache(Engine engine)
        {
            mEngine = engine;
            // The shared user folder is searched first and the NI user folder second.
            mPublicComponentsPath = Path.Combine(mEngine.GetTestStandPath(TestStandPaths.TestStandPath_SharedUser), "Models", "ModelPlugins");
            mNIComponentsPath = Path.Combine(mEngine.GetTestStandPath(TestStandPaths.TestStandPath_NIUser), "Models", "ModelPlugins");
        }

        /// <summary>
        /// If the sequence file in the cache, then the method returns its entry point mask.
        ///  Otherwise it tries to insert the sequence file into the cache and 
        ///  returns its entry point mask if succeeded.
        /// </summary>
        /// <param name="plugInRelativePath">The relative path of the plugin.</param>
        /// <returns>An enum value PluginEntryPoints.</returns>
        public PluginEntryPoints AddItem(string plugInRelativePath, out string absolutePath, ref string errorMessage, ref double errorCode, ref bool errorOccurred, ref bool plugInEnabled)
        {
            PluginEntryPoints pluginEntryPoints = AddItem(plugInRelativePath, out absolutePath, ref errorMessage, ref errorCode, ref errorOccurred);
            // Error code -17208 is turned into a non-fatal outcome: the plugin is marked disabled,
            // the path is reported as given, and errorOccurred is cleared, while errorMessage and
            // errorCode keep the values the inner call set.
            if (errorOccurred==true && errorCode==-17208)
        {
                absolutePath = plugInRelativePath;
                plugInEnabled = false;
                errorOccurred = false;
            }
            return pluginEntryPoints;
        }

        public PluginEntryPoints AddItem(string plugInRelativePath, out string absolutePath, ref string errorMessage, ref double errorCode,ref bool errorOccurred)
        {
            // Stays empty when loading fails.
            absolutePath = string.Empty;
            SequenceFileRecord sfr;
            // On a hit nothing is loaded; the stored path and mask are still returned and the mask
            // is ORed into the union.
            if (mSequenceFileRecords.TryGetValue(plugInRelativePath, out sfr)==false)
            {
                try
                {
                    var fullPath = Path.Combine(mPublicComponentsPath, plugInRelativePath);
                    // The NI folder is used only when the file is missing from the shared folder
                    // and present in the NI one; if neither has it, the load is attempted with the
                    // shared folder path.
                    if (File.Exists(fullPath) == false)
                    {
                        var fullPathNI = Path.Combine(mNIComponentsPath, plugInRelativePath);
                        if (File.Exists(fullPathNI) == true)
                        {
                            fullPath = fullPathNI;
                        }
                    }
                    sfr = new SequenceFileRecord(fullPath, mEngine.GetSequenceFileEx(fullPath, 11, TypeConflictHandlerTypes.ConflictHandler_Error));
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // Only COMException is caught; on this path nothing is cached and the union is
                    // untouched, so a later call with the same path tries the load again.
                    errorOccurred = true;
                    errorCode = ex.ErrorCode;
                    errorMessage = ex.Message;
                    // For error code -17329 a resource advice text is appended, with %1 and %2
                    // replaced by the shared and NI search folders.
                    if (ex.ErrorCode == -17329)
                    {
                        var resourceAdvice = mEngine.GetResourceString("MODEL_PLUGINS", "TYPE_CONFLICT_ADVICE", Type.Missing, out var dum);
                        resourceAdvice = resourceAdvice.Replace("%1", mPublicComponentsPath);
                        resourceAdvice = resourceAdvice.Replace("%2", mNIComponentsPath);
                        errorMessage = errorMessage + resourceAdvice;
                    }
                    return PluginEntryPoints.NoEntryPoints;
                }
                // A record is stored only after the file loaded and its mask was computed.
                mSequenceFileRecords.Add(plugInRelativePath, sfr);
            }
            absolutePath = sfr.AbsolutePath;
            this.mAllPluginEntryPoints |= sfr.PluginEntryPoints;
            return sfr.PluginEntryPoints;
        }

        public bool PlugInSupportsEntryPoint(string plugInPath,PluginEntryPoints entryPointsMask)
        {
            SequenceFileRecord sfr;
            if (this.mSequenceFileRecords.TryGetValue(plugInPath,out sfr)==false)
            {
                return false;
            }
            // Requires every bit of the mask: asking for Begin|End on a file with only Begin gives
            // false, and an empty mask gives true for any cached path. The key must match the
            // relative path given to AddItem, and uncached paths give false.
            return ((sfr.PluginEntryPoints & entryPointsMask)==entryPointsMask);
        }

        private bool _disposed;
 
        public void Dispose()
        {
            // Each cached file is released once, then the engine and dictionary references are
            // dropped; the flag makes later calls do nothing.
            if (!_disposed)
            {
                if (mSequenceFileRecords != null)
                {
                    foreach (SequenceFileRecord sfr in mSequenceFileRecords.Values)
                        mEngine.ReleaseSequenceFileEx(sfr.SequenceFile, 0);
                    mEngine = null;
                    mSequenceFileRecords = null;
                }
                _disposed=true;
            }           
        }
    }
   
    /// <summary>
    /// Every value is a distinct power of two, so masks combine with | and are tested with &amp;,
    /// as ModelSupport.GetPluginsWithEntryPoint does with the number read from
    /// Base.RuntimeVariables.PluginEntryPoints.
    /// </summary>
    [Flags]
    public enum PluginEntryPoints
    {
        NoEntryPoints=0,
        ConfigureStandardOptions= 1,
        ConfigureAdditionalOptions=2,
        Initialize=4,
        Begin=8,
        PreBatch=16,
        PreUUT=32,
        BatchStart=64,
        UUTStart=128,
        OnTheFlyStepResults=256,
        UUTDone=512,
        BatchDone=1024,
        PostUUT=2048,
        PostBatch=4096,
        End=8192,
    }
}
