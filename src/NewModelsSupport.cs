/*
 * Reports whether the saved copies of four model sequence files are incomplete, by probing one
 * fixed folder under the TestStand NI user path.
 */
using System.Collections.Generic;
using System.IO;
using NationalInstruments.TestStand.Interop.API;

namespace ManagedModelSupport
{
    public static class NewModelsSupport
    {

        /// <summary>
        /// Builds the folder path from the NI user location plus three fixed subfolder names.
        /// </summary>
        private static string GetSavedNewModelsDirectory(Engine engine)
        {
            return Path.Combine(engine.GetTestStandPath(TestStandPaths.TestStandPath_NIUser), "Models", "TestStandModels", "Saved Copies of TestStand Models");
        }

        /// <summary>
        /// Returns true when the folder is absent or any of the four listed files is missing, and
        /// false only when all four are present.
        /// </summary>
        public  static bool AreNewModelsActive(Engine engine)
        {
            var ListOfModels = new List<string>();
            bool allFilesExist=true;
            
            ListOfModels.Add("BatchModel (Saved).seq");
            ListOfModels.Add("ParallelModel (Saved).seq");
            ListOfModels.Add("SequentialModel (Saved).seq");
            ListOfModels.Add("ModelSupport (Saved).seq");

            var ListOfModelsDirectory = GetSavedNewModelsDirectory(engine);

            if (Directory.Exists(ListOfModelsDirectory))
            {
                foreach (var model in ListOfModels)
                {
                    if (File.Exists(Path.Combine(ListOfModelsDirectory, model)) == false)
                    {
                        allFilesExist = false;
                        // One missing file decides the result, so the remaining names are not
                        // checked.
                        break;
                    }
                }
            }
            else
            {
                allFilesExist = false;
            }

            return !allFilesExist;

        }

    }

}
