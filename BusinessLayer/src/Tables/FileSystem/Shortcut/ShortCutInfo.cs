/*
 * Holds the settings of one shortcut as plain settable properties, plus a small value type that
 * describes one argument; neither type contains any logic.
 */
using System.IO;

using BusinessLayer.Configurations;

namespace BusinessLayer.Tables.FileSystem.Shortcut
{
    public class ShortCutInfo
    {
        public string Name { get; set; }
        public string ExeName { get; set; }
        public string Directory { get; set; }
        public string Icon { get; set; }
        public int IconIndex { get; set; }
        public string Strategy { get; set; }
        public string ExePath { get; set; }
        public string Arguments { get; set; }
        public bool IsAdv { get; set; }
        public Core.Directory.DirInfo DirInfo { get; set; }
        public string WorkingDirectory { get; set; }
        public VALVINEX.Common.MsiDllWrapper.ShortCutShowCmd ShowCmd { get; set; }
        public string ExtraxtedIconPath { get; set; }


    }
    /// <summary>
    /// Because this is a struct, each assignment or read from a collection copies Value, Quotes and
    /// Pos, so changing a copy leaves the original unchanged.
    /// </summary>
    public struct ShortCutArgumentInfo
    {
        public string Value { get; set; }
        public bool Quotes { get; set; }
        public int Pos { get; set; }
    }
}
