#region

using System;
using System.Collections.Generic;
using System.IO;
using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Structures;

#endregion

namespace LorveVo.LibV.Decoder
{
  public class SftDecoder : SftDecoderBase, IDisposable
  {
    private bool _disposed = false;

    protected override SftDecoderBase.HeaderContentData ProcessHeaderContent(SftPackage package, byte[] sectionData)
    {
      try
      {
        uint header1Length = BitConverter.ToUInt32(sectionData, 9);
        uint addendum1Length = BitConverter.ToUInt32(sectionData, 13);
        uint addendum2Length = BitConverter.ToUInt32(sectionData, 17);
        uint versionIdsCount = BitConverter.ToUInt32(sectionData, 21);
        uint versionInfosCount = BitConverter.ToUInt32(sectionData, 25);

        List<Guid> versionIds = new List<Guid>((int)versionIdsCount);

        ReadVersionIds(sectionData, 29, versionIdsCount, versionIds);

        // Whatever follows the version ids and the three fixed blocks is the history data, taken
        // from the end of the section; e.g. 200 bytes with 2 ids and blocks of 10, 0, 0 leave 200
        // - (29 + 32 + 10) = 129 bytes.
        byte[] sectionDataRestBlock = new byte[sectionData.Length - (29 + (versionIdsCount * 16) + header1Length + addendum1Length + addendum2Length)];
        // The copy starts at the tail of the section, so the rest block is always the last bytes
        // regardless of how the preceding lengths are laid out.
        Buffer.BlockCopy(sectionData, sectionData.Length - sectionDataRestBlock.Length, sectionDataRestBlock, 0, sectionDataRestBlock.Length);
        var historyEntriesInFinallyUncompressedForm = new List<HistoryEntry>((int)versionInfosCount);

        ParseHistoryEntries(package, sectionDataRestBlock, historyEntriesInFinallyUncompressedForm);
        // Runs after parsing so each parsed history entry can be paired with the version ids read
        // earlier.
        CombineHistoryEntries(versionIds, historyEntriesInFinallyUncompressedForm);

        var contentData = new SftDecoderBase.HeaderContentData { HistoryEntries = historyEntriesInFinallyUncompressedForm, PackageVersionId = Guid.Empty };
        // The last version id in the list is taken as the package's current version; with no ids
        // it stays Guid.Empty.
        if (versionIds.Count > 0) contentData.PackageVersionId = versionIds[versionIds.Count - 1];
        return contentData;
      }
      catch (Exception ex)
      {
        // Any failure, including a negative rest-block size or a read past the end, surfaces as a
        // single parsing exception with the original kept as inner exception.
        throw new SftParsingException("Cannot parse CONT header", ex);
      }
    }

    /// <summary>
    /// Appends versionIdsCount GUIDs of 16 bytes each, read back to back from expectedDataPosition;
    /// the bounds check up front means a short section fails before anything is added.
    /// </summary>
    private bool ReadVersionIds(byte[] sectionData, uint expectedDataPosition, uint versionIdsCount, List<Guid> assembledVersionIds)
    {
      if (sectionData.Length < expectedDataPosition + versionIdsCount * 16) throw new SftParsingException("Unexpected end of version history data!");

      byte[] data = new byte[16];
      // Optimized code - prevents intermediate byte[] array creation (~saving 4 bytes/id).
      for (long i = 0; i < versionIdsCount; i++)
      {
        // Reuses one 16-byte buffer for every id; new Guid(byte[]) reads the bytes at
        // construction, so overwriting the buffer afterwards does not change earlier keys.
        Buffer.BlockCopy(sectionData, (int)(expectedDataPosition + (i * 16)), data, 0, data.Length);
        Guid key = new Guid(data);
        assembledVersionIds.Add(key);
      }
      return true;
    }

    protected override SftDecoderBase.HeaderIndexData ProcessHeaderIndex(byte[] sectionData)
    {
      byte[] packageIdChunk = new byte[16];
      // The package id is copied before the try block, so a section shorter than 29 bytes throws
      // an argument exception here rather than an SftParsingException.
      Buffer.BlockCopy(sectionData, 13, packageIdChunk, 0, packageIdChunk.Length);

      try
      {
        var headerData = new SftDecoderBase.HeaderIndexData { PackageId = new Guid(packageIdChunk), DirectoryMapVersion = BitConverter.ToUInt32(sectionData, 29) };
        headerData.SecurityDescriptorsLength = BitConverter.ToUInt32(sectionData, 33);
        headerData.DirectoryMapLength = BitConverter.ToUInt32(sectionData, 37);
        headerData.FiledataLength = BitConverter.ToUInt32(sectionData, 41);
        headerData.BlockmapLength = BitConverter.ToUInt32(sectionData, 45);
        headerData.FeatureBlock1Length = BitConverter.ToUInt64(sectionData, 49);
        headerData.FeatureBlock1Offset = BitConverter.ToUInt32(sectionData, 73);
        headerData.BlockmapOffset = BitConverter.ToUInt32(sectionData, 81);
        // Timestamps are stored as FILETIME values and read as UTC.
        headerData.DirectoryMapCreationTime = DateTime.FromFileTimeUtc(BitConverter.ToInt64(sectionData, 89));
        headerData.DirectoryMapModificationTime = DateTime.FromFileTimeUtc(BitConverter.ToInt64(sectionData, 97));
        return headerData;
      }
      catch (Exception ex)
      {
        throw new SftParsingException("Cannot parse Index header", ex);
      }
    }

    protected override SftDecoderBase.HeaderPropertiesData ProcessHeaderProperties(byte[] sectionData)
    {
      try
      {
        var propertiesData = new SftDecoderBase.HeaderPropertiesData { BitRate = BitConverter.ToUInt32(sectionData, 9) };
        propertiesData.StreamId = BitConverter.ToUInt32(sectionData, 17);
        // The raw 32-bit value is cast straight to the enum, so values with no named member pass
        // through unchecked.
        propertiesData.CompressionType = (SftCompressionType)BitConverter.ToInt32(sectionData, 21);
        propertiesData.BlockSize = BitConverter.ToUInt32(sectionData, 25);
        return propertiesData;
      }
      catch (Exception ex)
      {
        throw new SftParsingException("Cannot parse Properties header", ex);
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Standard dispose pattern: the flag makes repeated calls a no-op, and base resources are
    /// released only on an explicit Dispose.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!this._disposed)
      {
        if (disposing)
        {
          base.Dispose();
        }
        this._disposed = true;
      }
    }

    /// <summary> 
    ///   Performs decoding process on a file content stream. 
    /// </summary> 
    /// <param name="decodingOptions">SFT decoding options.</param> 
    /// <returns>Decoded SFT package.</returns> 
    /// <seealso cref="SftPackage" /> 
    public SftPackage Decode(SftDecodingOptions decodingOptions)
    {
      return base.Decode(decodingOptions);
    }

    /// <summary> 
    ///   Supplies decoder with valid license key, that enables it's usage. Without this license no SFT files will be decodable. 
    /// </summary> 
    /// <param name="key">Key part 1 </param> 
    [Obsolete("This method is deprecated, use main Lib-V Core assembly's LibV.SupplyLicense() method instead.")]
    public static void SupplyLicense(string key)
    {
      LorveVo.LibV.LibV.SupplyLicense(key);
    }

    /// <summary> 
    ///   Prepares decoder for decoding session. Supply file data stream from an SFT file. 
    /// </summary> 
    /// <param name="fileContent">An opened sft file stream.</param> 
    /// <param name="decodeDirectory">Decoding directory, that will be used, when doing wasteful decoding while decoding Sft file.</param> 
    public void InitializeDecoder(Stream fileContent, string decodeDirectory)
    {
      base.InitializeSftStream(fileContent);
      // A null decode directory is allowed; the single-argument overloads pass null.
      _decodeDirectory = decodeDirectory;
      // Trick to mark object as "opnened":
      _initialized = true;
    }

    /// <summary> 
    ///   Prepares decoder for decoding session. Supply file data stream from an SFT file. 
    /// </summary> 
    /// <param name="fileContent">An opened sft file stream.</param> 
    public void InitializeDecoder(Stream fileContent)
    {
      InitializeDecoder(fileContent, null);
    }

    /// <summary> 
    ///   Prepares decoder for decoding session. Supply file path with an SFT file. 
    /// </summary> 
    /// <param name="pathToSftFile">Path to an SFT file.</param> 
    /// <param name="decodeDirectory">Decoding directory, that will be used, when doing wasteful decoding while decoding Sft file.</param> 
    public void InitializeDecoder(string pathToSftFile, string decodeDirectory)
    {
      // Checked first so a missing file gives FileNotFoundException rather than the wrapped read
      // exception below.
      if (!File.Exists(pathToSftFile)) throw new FileNotFoundException("Specified path '" + pathToSftFile + "' is invalid");
      #region Get access to file

      Stream fileContent = null;

      try
      {
        // Read-only access with FileShare.Read lets other readers open the package at the same
        // time but blocks writers.
        fileContent = File.Open(pathToSftFile, FileMode.Open, FileAccess.Read, FileShare.Read);
      }
      catch (Exception ex)
      {
        throw new SftReadException("Could not open specified SFT file '" + pathToSftFile + "'", ex);
      }

      #endregion

      // The stream opened here is handed to the decoder, which keeps it for the decoding session.
      InitializeDecoder(fileContent, decodeDirectory);
    }

    /// <summary> 
    ///   Prepares decoder for decoding session. Supply file path with an SFT file. 
    /// </summary> 
    /// <param name="pathToSftFile">Path to an SFT file.</param> 
    public void InitializeDecoder(string pathToSftFile)
    {
      InitializeDecoder(pathToSftFile, null);
    }

    protected override SftDecoderBase.HeaderSmffData ProcessHeaderSmff(byte[] sectionData)
    {
      try
      {
        var smffData = new SftDecoderBase.HeaderSmffData { PackageVersion = BitConverter.ToUInt32(sectionData, 9) };
        // Creation and modification times follow the version number as two consecutive 8-byte
        // FILETIME values.
        smffData.PackageCreationTime = DateTime.FromFileTimeUtc(BitConverter.ToInt64(sectionData, 13));
        smffData.PackageModificationTime = DateTime.FromFileTimeUtc(BitConverter.ToInt64(sectionData, 21));
        return smffData;
      }
      catch (Exception ex)
      {
        throw new SftParsingException("Cannot parse SMFF header", ex);
      }
    }
  }
}
