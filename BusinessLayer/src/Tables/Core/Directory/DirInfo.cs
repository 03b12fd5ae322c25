using System;
using System.Collections.Generic;
using System.IO;
using ZetaLongPaths;
using BusinessLayer.Utils;
using BusinessLayer.Tables.FileSystem;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core.Directory
{
  /// <summary>
  /// Список данных Directory
  /// только то то что нужно во время постройки Дерерва категорий установщика
  /// эта структура данных не содержит полной информации которую выводит синтаксис MSI, 
  /// но это и не нужно все для начала
  /// </summary>
  public class DirInfo
  { 
    public string Path { get; set; }

    /// <summary>
    /// ВСе файлы ЛЮБЫЕ не только те что у нас пакеджятся
    /// </summary>
    public IEnumerable<FileInfo> Files { get; set; }
    
    /// <summary>
    /// Флаг говорящий какие каталоги нам наужны для мст
    /// </summary>
    public bool IsNeededForMST { get; set; }


    /// <summary>
    /// Показывает какие папки имеют в своих атрибутах 
    /// включенные файлики для распаковки(Component Table)
    /// </summary>
    public bool HasIncludedFiles { get; set; }

    /// <summary>
    /// Показывает какие каталоги имеют в своих атрибутах 
    /// включенные файлики для распаковки(Component Table)
    /// и все ставятся в мст и сборка проходит нормально
    /// </summary>
    public State DirState { get; set; }

    /// <summary>
    /// Идентификатор папки как они там называют 
    /// этот ИД ТАКОЙ КАК НАДО
    /// </summary>
    public string DirectoryId { get; set; }

    /// <summary>
    /// Идентификатор родителя
    /// нужен еще для того чтобы найти где у нас тут папки расположены
    /// этот ИД ТАКОЙ КАК НАДО
    /// </summary>
    public string DirectoryParent { get; set; }

    /// <summary>
    /// DefaultDir to show in in Dir table
    /// </summary>
    public string DefDir { get; set; }

    /// <summary>
    /// Флаг того что этот каталог является профильным
    /// (данные лежат в папке юзера)
    /// </summary>
    public bool PerUser { get; set; }

    /// <summary>
    /// Короткое имя каталога
    /// </summary>
    public string ShortDirName { get; set; }

    public string PropertyName { get; set; }

    public string PropertyValue { get; set; }

    public CustomActionStruct DirCustomAction { get; set; }

    public int CompAttr { get; set; }

    public bool SubDirs { get; set; }

    public string MsiAssemblyOn { get; set; }

    public string SetPath { get; set; }

    public string SetId { get; set; }

    public string SetParent { get; set; }
    
    public string SetDefDir { get; set; }

    public bool IsMsiDir { get; set; }

    public bool IsCustomDir { get; set; }

    public override string ToString()
    {
      // Only the path is shown, so two entries with the same path print the same.
      return String.Format("Path = '{0}'", Path);
    }
  }

  /// <summary>
  /// кастомэкшин параметры чтоб не множить структуры
  /// </summary>
  public struct CustomActionStruct
  {
    public string Action { get; set; }
    
    public string Type { get; set; }
    
    public string Source { get; set; }
    
    public string Target { get; set; }
    
    public string Condition { get; set; }

    public string Sequence { get; set; }
  }

  /// <summary>
  /// Листинг файлов из каталога установщика
  /// </summary>
  public struct FileInfo
  {
    public string Name { get; set; }

    string filePath;

    public string FilePath
    {
      get
      {
        // A null backing field is replaced with an empty string on first read, so FilePath never
        // returns null even on a default struct.
        return filePath ?? (filePath = String.Empty);
      }
      set
      {
        filePath = value;
      }
    }

    public Filename ComplexName { get; private set; }

    /// <summary>
    /// Works on a copy: FileInfo is a struct, so baseFileInfo passed in by the caller is left
    /// unchanged and only the returned value carries the new path and name.
    /// </summary>
    public static FileInfo GetFileInfo(string parentFolder, FileInfo baseFileInfo, Identifier dirId)
    {
      var result = baseFileInfo;
      // A null parentFolder is treated as empty, so the path becomes just the file name.
      result.FilePath = ZlpPathHelper.Combine(parentFolder ?? String.Empty, baseFileInfo.Name);
      var currentFileName = ZlpPathHelper.GetFileNameFromFilePath(result.FilePath) ?? String.Empty;
      // The short and long name pair is built against the directory identifier, so the same file
      // name can give different results in different directories.
      result.ComplexName = ShortNamesHelper.GetComplexFileName(currentFileName, (string)dirId);
      return result;
    }

    public string RealPath { get; set; }
    
    public string Cp { get; set; }

    public override string ToString()
    {
      return Name;
    }

    public bool ParsFail { get; set; }
  }

}
