// Stand-in for the host engine's interop API: the engine with its folders, string files, sync
// manager, sequence files read from disk and the UI messages that threads post.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TSSyncLib;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum TestStandPaths
    {
        TestStandPath_NIUser,
        TestStandPath_SharedUser,
    }

    public enum TypeConflictHandlerTypes
    {
        ConflictHandler_Error,
    }

    public enum UIMessageCodes
    {
        UIMsg_TileWindows,
        UIMsg_StartBatchThread,
    }

    public interface IEngine
    {
        PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options);
    }

    public class UIMessage
    {
        public UIMessageCodes Event;
        public double NumericData;
        public string StringData;
        public object ActiveXData;
    }

    public class Engine : IEngine
    {
        private const int FileNotFoundError = -17208;
        private const int TypeConflictError = -17329;
        private readonly string mNIUserPath;
        private readonly string mSharedUserPath;
        private readonly Dictionary<(string, string), string> mStrings = new Dictionary<(string, string), string>();
        private readonly SyncManager mSyncManager = new SyncManager();
        public readonly List<UIMessage> UIMessages = new List<UIMessage>();
        public readonly List<SequenceFile> LoadedSequenceFiles = new List<SequenceFile>();

        // Reads every string file in the string folder: [CATEGORY] lines, then TAG = "text" lines.
        public Engine(string niUserPath, string sharedUserPath, string stringFolder)
        {
            mNIUserPath = niUserPath;
            mSharedUserPath = sharedUserPath;
            foreach (string stringFile in Directory.GetFiles(stringFolder, "*.ini"))
            {
                string category = string.Empty;
                foreach (string line in File.ReadLines(stringFile))
                {
                    Match match = Regex.Match(line, @"^\s*\[(.+)\]\s*$");
                    if (match.Success)
                    {
                        category = match.Groups[1].Value;
                    }
                    else if ((match = Regex.Match(line, @"^\s*(\w+)\s*=\s*""(.*)""\s*$")).Success)
                    {
                        mStrings[(category, match.Groups[1].Value)] = match.Groups[2].Value;
                    }
                }
            }
        }

        public string GetResourceString(string category, string symbol, object defaultString, out object found)
        {
            bool exists = mStrings.TryGetValue((category, symbol), out string text);
            found = exists;
            return exists ? text : (defaultString as string ?? string.Empty);
        }

        public object GetSyncManager(string lookupString)
        {
            return mSyncManager;
        }

        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeNameParam, int options)
        {
            return new PropertyObject(valueType, asArray);
        }

        public string GetTestStandPath(TestStandPaths testStandPath)
        {
            return testStandPath == TestStandPaths.TestStandPath_NIUser ? mNIUserPath : mSharedUserPath;
        }

        // Loads the file; a type that a loaded file declares with another version is an error.
        public SequenceFile GetSequenceFileEx(string seqFilePath, int getSeqFileFlags, TypeConflictHandlerTypes typeConflictHandler)
        {
            if (!File.Exists(seqFilePath))
            {
                throw new COMException("File not found: '" + seqFilePath + "'.", FileNotFoundError);
            }
            // A new SequenceFile is read and added on every call, even for a path already loaded,
            // while TestStand hands back the file already in memory; getSeqFileFlags is ignored
            // here.
            SequenceFile sequenceFile = new SequenceFile(seqFilePath);
            lock (LoadedSequenceFiles)
            {
                foreach (SequenceFile loaded in LoadedSequenceFiles)
                {
                    foreach (KeyValuePair<string, string> type in sequenceFile.Types)
                    {
                        if (loaded.Types.TryGetValue(type.Key, out string version) && version != type.Value)
                        {
                            throw new COMException("The type '" + type.Key + "' version " + type.Value + " in '" + seqFilePath + "' conflicts with version " + version + " in '" + loaded.Path + "'.", TypeConflictError);
                        }
                    }
                }
                LoadedSequenceFiles.Add(sequenceFile);
            }
            return sequenceFile;
        }

        public bool ReleaseSequenceFileEx(SequenceFile sequenceFileToRelease, int options)
        {
            lock (LoadedSequenceFiles)
            {
                return LoadedSequenceFiles.Remove(sequenceFileToRelease);
            }
        }

        internal void PostUIMessage(UIMessage message)
        {
            lock (UIMessages)
            {
                UIMessages.Add(message);
            }
        }
    }

    // A sequence file is plain text: one sequence name a line, and "Type <name> <version>" lines.
    public class SequenceFile
    {
        private readonly HashSet<string> mSequenceNames = new HashSet<string>();
        internal readonly Dictionary<string, string> Types = new Dictionary<string, string>();
        public readonly string Path;

        internal SequenceFile(string path)
        {
            Path = path;
            foreach (string line in File.ReadLines(path))
            {
                Match match = Regex.Match(line, @"^\s*Type\s+(\S+)\s+(\S+)\s*$");
                if (match.Success)
                {
                    Types[match.Groups[1].Value] = match.Groups[2].Value;
                }
                else if (line.Trim().Length > 0)
                {
                    mSequenceNames.Add(line.Trim());
                }
            }
        }

        public bool SequenceNameExists(string sequenceName)
        {
            return mSequenceNames.Contains(sequenceName);
        }
    }
}
