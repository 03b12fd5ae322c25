namespace LorveVo.LibV.Decoder
{
    using System;
    using System.IO;

    using LorveVo.LibV.Structures;
    using LorveVo.LibV.Exceptions;

    using App.SftEncoding;

    /// <summary>
    /// Contains necessary logic for internal CP structures decoding 
    /// </summary>
    public abstract class CpFileDecoderBase
    {
        /// <summary>
        /// Decodes specified CP system
        /// </summary>
        /// <param name="cpFile"><see cref="Stream">Stream</see> of CP file to decode</param>
        /// <param name="associatedSftPackage"><see cref="SftPackage">SftPackage</see> to which specified CP configuration will be assigned</param>
        /// <param name="ignoreErrosInVeConfiguration">Specifies whether to ignore decoding errors in virtual environment configuration</param>
        /// <returns>True if CP has been decoded successfully, false if no package is given or its filesystem doesn't contain VFS directory</returns>
        protected static bool DecodeCpFile(Stream cpFile, SftPackage associatedSftPackage,
                                           bool ignoreErrosInVeConfiguration)
        {
            if (associatedSftPackage == null)
            {
                return false;
            }

            if (!associatedSftPackage.Filesystem.DirectoryRoot.HasDirectory("VFS"))
            {
                return false;
            }

            try
            {
                using (var decoder = new CpFileDecoder())
                {
                    decoder.Initialize(cpFile, associatedSftPackage.Filesystem.DirectoryRoot.
                        GetDirectory("VFS").SystemguardPath,
                        associatedSftPackage.Filesystem.DirectoryRoot);
                    VirtualEnvironmentConfiguration veConfiguration =
                        decoder.DecodeEnvironment(ignoreErrosInVeConfiguration ? SftDecodingOptions.IgnoreErrosInCpConfiguration :
                        SftDecodingOptions.None);

                    if (decoder.HasUnhandledSftNodes | decoder.HasFilesystemWarnings | decoder.HasRegistryWarnings)
                    {
                        veConfiguration.HasDecodingErrors = true;
                    }

                    associatedSftPackage.VirtualEnvironment = veConfiguration;
                }
            }
            catch (Exception e)
            {
                throw new CpDecodingException("Cannot decode specified CP stream", e);
            }

            return true;
        }
    }
}
