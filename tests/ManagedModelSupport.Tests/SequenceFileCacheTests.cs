/*
 * Writes plug-in sequence files into a random temporary folder tree holding an NI user folder and
 * a shared user folder, and points a new engine at both. It then checks how SequenceFileCache
 * resolves, loads, reports and releases those files. The lines written into each file decide which
 * entry points or types the engine sees in it, as the asserts show. AddItem reports errors through
 * three fields passed by ref, so their values carry from one call to the next within a test. The
 * last test checks NewModelsSupport against saved model copies in the same tree.
 */
using System;
using System.IO;
using NationalInstruments.TestStand.Interop.API;
using Xunit;

namespace ManagedModelSupport.Tests
{
    public class SequenceFileCacheTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random root.
        /// Dispose removes that root afterward.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string NIUserPath => Path.Combine(mRoot, "NI");
        private string SharedUserPath => Path.Combine(mRoot, "Shared");
        /// <summary>
        /// The message, code and occurred flag are passed by ref to every AddItem call, so one
        /// call's error stays visible until a test resets it.
        /// </summary>
        private string mMessage;
        private double mCode;
        private bool mOccurred;

        public void Dispose()
        {
            // A test that writes no files never creates the root, so the root is deleted only if
            // it exists.
            if (Directory.Exists(mRoot))
            {
                Directory.Delete(mRoot, true);
            }
        }

        private static string PluginFolder(string userPath)
        {
            return Path.Combine(userPath, "Models", "ModelPlugins");
        }

        /// <summary>
        /// The folder is created first, because File.WriteAllLines does not create missing
        /// directories.
        /// </summary>
        private static void WritePlugin(string userPath, string relativePath, params string[] lines)
        {
            Directory.CreateDirectory(PluginFolder(userPath));
            File.WriteAllLines(Path.Combine(PluginFolder(userPath), relativePath), lines);
        }

        [Fact]
        public void CacheLoadsEachPluginOnceAndReleasesItOnDispose()
        {
            // Report.seq exists only in the NI user folder and Database.seq only in the shared
            // one, so the absolute path shows where the file was found.
            WritePlugin(NIUserPath, "Report.seq", "Model Plugin - Begin", "Model Plugin - UUT Done");
            WritePlugin(SharedUserPath, "Database.seq", "Model Plugin - End");
            Engine engine = Host.NewEngine(NIUserPath, SharedUserPath);
            SequenceFileCache cache = new SequenceFileCache(engine);

            // AddItem returns the entry points the file declares and gives back where it was
            // found. Here that is the NI folder, since the shared folder has no Report.seq.
            Assert.Equal(PluginEntryPoints.Begin | PluginEntryPoints.UUTDone, cache.AddItem("Report.seq", out string absolutePath, ref mMessage, ref mCode, ref mOccurred));
            Assert.Equal(Path.Combine(PluginFolder(NIUserPath), "Report.seq"), absolutePath);
            Assert.Equal(PluginEntryPoints.End, cache.AddItem("Database.seq", out absolutePath, ref mMessage, ref mCode, ref mOccurred));
            // A second AddItem for the same name is expected not to load the file again. The count
            // of 2 below shows only two loaded files.
            cache.AddItem("Report.seq", out absolutePath, ref mMessage, ref mCode, ref mOccurred);

            Assert.False(mOccurred);
            Assert.Equal(2, engine.LoadedSequenceFiles.Count);
            // The combined value is the union of both files' entry points.
            Assert.Equal(PluginEntryPoints.Begin | PluginEntryPoints.UUTDone | PluginEntryPoints.End, cache.AllPluginEntryPoints);
            // The check is true only when every requested flag is supported. Begin | End fails
            // because End belongs to Database.seq.
            Assert.True(cache.PlugInSupportsEntryPoint("Report.seq", PluginEntryPoints.Begin | PluginEntryPoints.UUTDone));
            Assert.False(cache.PlugInSupportsEntryPoint("Report.seq", PluginEntryPoints.Begin | PluginEntryPoints.End));
            // A name that was never added gives false, even for NoEntryPoints.
            Assert.False(cache.PlugInSupportsEntryPoint("Unknown.seq", PluginEntryPoints.NoEntryPoints));
            // Disposing the cache is expected to unload every file it loaded.
            cache.Dispose();
            Assert.Empty(engine.LoadedSequenceFiles);
        }

        [Fact]
        public void SharedFolderComesFirstAndAMissingFileIsReportedOrDisablesThePlugin()
        {
            WritePlugin(NIUserPath, "Report.seq", "Model Plugin - Begin");
            // The same name exists in both folders, with different entry points, so the result
            // shows which folder wins.
            WritePlugin(SharedUserPath, "Report.seq", "Model Plugin - End");
            SequenceFileCache cache = new SequenceFileCache(Host.NewEngine(NIUserPath, SharedUserPath));

            // End and the shared path are expected: the shared folder is searched before the NI
            // folder.
            Assert.Equal(PluginEntryPoints.End, cache.AddItem("Report.seq", out string absolutePath, ref mMessage, ref mCode, ref mOccurred));
            Assert.Equal(Path.Combine(PluginFolder(SharedUserPath), "Report.seq"), absolutePath);

            // Without the enabled argument, a missing file is reported through the ref error
            // fields with code -17208, and no entry points are returned.
            Assert.Equal(PluginEntryPoints.NoEntryPoints, cache.AddItem("Missing.seq", out absolutePath, ref mMessage, ref mCode, ref mOccurred));
            Assert.True(mOccurred);
            Assert.Equal(-17208, mCode);

            // This is reset so the next assert sees only what the next call sets.
            mOccurred = false;
            bool enabled = true;
            // With the enabled argument, a missing file clears enabled instead of reporting an
            // error, and the path given comes back unchanged.
            cache.AddItem("Missing.seq", out absolutePath, ref mMessage, ref mCode, ref mOccurred, ref enabled);
            Assert.False(mOccurred);
            Assert.False(enabled);
            Assert.Equal("Missing.seq", absolutePath);
        }

        [Fact]
        public void TypeConflictAdviceNamesBothPluginFolders()
        {
            // Both files declare the type ResultRecord with different values, so loading the
            // second one is expected to conflict with the first.
            WritePlugin(NIUserPath, "First.seq", "Type ResultRecord 1");
            WritePlugin(NIUserPath, "Second.seq", "Type ResultRecord 2");
            SequenceFileCache cache = new SequenceFileCache(Host.NewEngine(NIUserPath, SharedUserPath));
            cache.AddItem("First.seq", out string absolutePath, ref mMessage, ref mCode, ref mOccurred);

            cache.AddItem("Second.seq", out absolutePath, ref mMessage, ref mCode, ref mOccurred);

            Assert.True(mOccurred);
            Assert.Equal(-17329, mCode);
            // The advice names the shared folder first and the NI folder second, each as its
            // ModelPlugins subfolder.
            Assert.EndsWith("'. Make sure that the model plug-ins in '" + PluginFolder(SharedUserPath) + "' and in '" + PluginFolder(NIUserPath) + "' use the same versions of their types.", mMessage);
        }

        [Fact]
        public void NewModelsAreActiveUntilAllFourSavedCopiesExist()
        {
            Engine engine = Host.NewEngine(NIUserPath, SharedUserPath);
            string savedCopies = Path.Combine(NIUserPath, "Models", "TestStandModels", "Saved Copies of TestStand Models");
            Assert.True(NewModelsSupport.AreNewModelsActive(engine));

            Directory.CreateDirectory(savedCopies);
            foreach (string model in new[] { "BatchModel", "ParallelModel", "SequentialModel" })
            {
                File.WriteAllText(Path.Combine(savedCopies, model + " (Saved).seq"), string.Empty);
            }
            Assert.True(NewModelsSupport.AreNewModelsActive(engine));

            File.WriteAllText(Path.Combine(savedCopies, "ModelSupport (Saved).seq"), string.Empty);
            Assert.False(NewModelsSupport.AreNewModelsActive(engine));
        }
    }
}
