using System;

namespace BusinessLayer.Common.BaseConverter
{
    /// <summary>
    /// Kinds of progress messages; the code names some of them in several ways, which are
    /// aliases of one value.
    /// </summary>
    public enum ProgressMessageType
    {
        Plain,
        Information,
        Warning,
        Error,
        Success,
        Info = Information,
        INFORMATION = Information,
        InformationMessage = Information,
        Warn = Warning,
        WarningMessage = Warning,
        FAILED = Error
    }

    public enum ConversionResults
    {
        Succeded,
        Failed,
        Success = Succeded
    }

    public class ConversionProgressEventArgs : EventArgs
    {
        public ConversionProgressEventArgs(string conversionStep, ProgressMessageType messageType)
        {
            ConversionStep = conversionStep;
            MessageType = messageType;
        }

        public string ConversionStep { get; private set; }

        public ProgressMessageType MessageType { get; private set; }
    }

    /// <summary>
    /// Base of the converters of a capture into a package format: they tell their progress
    /// through ConversionProgressChanged.
    /// </summary>
    public abstract class BasicPackageConverver
    {
        public event EventHandler<ConversionProgressEventArgs> ConversionProgressChanged;

        /// <summary>
        /// The folder the package is written to.
        /// </summary>
        public string DestinationPackagePath { get; set; }

        public abstract ConversionResults ConvertPackage();

        protected void OnConversionProgressChanged(ConversionProgressEventArgs e)
        {
            ConversionProgressChanged?.Invoke(this, e);
        }

        protected void OnConversionProgressChanged(string conversionStep, ProgressMessageType messageType)
        {
            OnConversionProgressChanged(new ConversionProgressEventArgs(conversionStep, messageType));
        }

        protected void OnConversionProgressChanged(string conversionStep)
        {
            OnConversionProgressChanged(conversionStep, ProgressMessageType.Information);
        }
    }
}
