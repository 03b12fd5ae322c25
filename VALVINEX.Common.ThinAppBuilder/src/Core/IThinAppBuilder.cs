/*
 * Defines the builder contract: the status callback signature, the status values, and the build
 * steps that a director calls in order. Status goes out through statusEvent, raised by
 * OnUpdateStatus.
 */
using System.ComponentModel;
using VALVINEX.Common.ThinAppBuilder.Exceptions;
using VALVINEX.Common.ThinAppBuilder.Project;

namespace VALVINEX.Common.ThinAppBuilder.Core
{
    public delegate void SetProcessStatusDelegate(BuildStatus status, CommonThinAppExeption exception = null,
        string message = null);

    public enum BuildStatus
    {
        Success,
        Error,
        /// <summary>
        /// Fail is an alias with the same value as Error, so both compare equal.
        /// </summary>
        Fail = Error,
        Warning,
        Building,
        Finish
    }

    /// <summary>
    /// Implementations receive input through SetInputData before any build step runs.
    /// </summary>
    public interface IThinAppBuilder
    {
        void SetInputData(ThinAppProjectData project, ThinAppBuilderOptions thinAppBuildOptions,
            BackgroundWorker worker);

        void BuildFolders();

        void BuildFiles();

        void GetExeFileDescription();

        void BuildRegistrty();

        void BuildIniFile();

        void GeneratePackage();

        event SetProcessStatusDelegate statusEvent;

        void OnUpdateStatus(BuildStatus status, CommonThinAppExeption exception = null, string message = null);
    }
}
