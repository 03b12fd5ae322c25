/*
 * Holds one process-wide machine configuration read from a diff file's targetconfig element. Load
 * must succeed before MachineConfig is read, or DiffFileNotLoadedException is thrown, and IsLoaded
 * checks this without throwing. Each successful Load replaces the previous configuration.
 */
using System;
using System.Linq;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;

namespace BusinessLayer
{
    public static class TargetConfig
    {
        private static MachineConfiguration machineConfig;

        public static MachineConfiguration MachineConfig
        {
            get
            {
                if (machineConfig == null)
                    throw new DiffFileNotLoadedException();
                else
                    return machineConfig;
            }
        }

        public static bool IsLoaded
        {
            get { return machineConfig != null; }
        }

        public static void Load(string diffFilePath)
        {
            if (string.IsNullOrEmpty(diffFilePath))
                throw new ArgumentException("Can't be null or empty.", "diffFilePath");

            try
            {
                var diffDoc = FileSystemHelper.LoadXDocumentFromExistingFile(diffFilePath);

                //this code reads the object model from the diff file
                var serializer = new TSerializer<MachineConfiguration>();
                // First throws InvalidOperationException when targetconfig is absent, and it is
                // rethrown wrapped with the localized message; the field is then left as it was.
                machineConfig = serializer.GetObjModel(diffDoc.Descendants("targetconfig").First());
            }
            catch (InvalidOperationException e)
            {
                //that is because we dont have a targetconfig in our diff.xml, BAD!
                throw new Exception(Messages.GetText("ERR_DIFF_TARGETCONFIG"), e);
            }
        }

    }
}
