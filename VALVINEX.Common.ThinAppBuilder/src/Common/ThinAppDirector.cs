/*
 * Drives one package build by running a chosen builder through a fixed sequence of steps and
 * reporting progress through the builder's status event. SetBuilder must be called first, since
 * both building and event subscription go through the builder field. Failures never leave
 * BuildThinApp; each one becomes an Error status on the same event.
 */
using System;
using System.ComponentModel;
using VALVINEX.Common.ThinAppBuilder.Core;
using VALVINEX.Common.ThinAppBuilder.Exceptions;
using VALVINEX.Common.ThinAppBuilder.Project;
using VALVINEX.Common.ThinAppBuilder.Configurations;

namespace VALVINEX.Common.ThinAppBuilder.Common
{
    public sealed class ThinAppDirector
    {
        #region Private Fields
        private IThinAppBuilder builder;
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates a fresh builder of type T, replacing any previous one along with its event
        /// subscribers.
        /// </summary>
        public void SetBuilder<T>() where T : IThinAppBuilder, new()
        {
            builder = new T();
        }

        public void BuildThinApp(ThinAppProjectData project, ThinAppBuilderOptions thinAppBuildOptions,
            BackgroundWorker worker)
        {
            try
            {
                // Progress messages travel as CommonThinAppExeption instances carrying a key, even
                // when the status is Success.
                builder.OnUpdateStatus(BuildStatus.Success, new CommonThinAppExeption("PreparingThinApppackage"));
                ThinAppBuilderConfig.LoadConfigurations();
                // A failed configuration load only raises a Warning, and the build goes on.
                if (ThinAppBuilderConfig.IsConfigLoadedSuccessfully)
                    builder.OnUpdateStatus(BuildStatus.Success,
                        new CommonThinAppExeption("ThinAppBuilderConfigLoadingSucceeded"));
                else
                    builder.OnUpdateStatus(BuildStatus.Warning,
                        new CommonThinAppExeption("ThinAppBuilderConfigLoadingFailed"));
                // Input data must be set before the steps that follow, which run in this order.
                builder.SetInputData(project, thinAppBuildOptions, worker);
                builder.BuildFolders();
                builder.BuildFiles();
                builder.GetExeFileDescription();
                builder.BuildRegistrty();
                builder.BuildIniFile();
                builder.GeneratePackage();
                builder.OnUpdateStatus(BuildStatus.Finish, new CommonThinAppExeption("OperationSuccessfully"));
            }
            catch (ExecutableThinAppException e)
            {
                builder.OnUpdateStatus(BuildStatus.Error, e);
            }
            catch (CommonThinAppExeption e)
            {
                builder.OnUpdateStatus(BuildStatus.Error, e);
            }
            catch (Exception e)
            {
                // Any other exception is wrapped, so subscribers always receive a
                // CommonThinAppExeption.
                builder.OnUpdateStatus(BuildStatus.Error, new CommonThinAppExeption("", e));
            }
        }

        public event SetProcessStatusDelegate StatusEvent
        {
            // Subscribes directly on the current builder, so handlers added before a later
            // SetBuilder call are lost.
            add { builder.statusEvent += value; }
            remove { builder.statusEvent -= value; }
        }

        #endregion
    }
}
