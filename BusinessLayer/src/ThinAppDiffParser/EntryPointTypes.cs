/*
 * ThinApp entry point kinds. Executable is 0 and Shortcut is 1, from declaration order.
 */
namespace BusinessLayer.ThinAppDiffParser {
    public enum EntryPointTypes {
        Executable,
        Shortcut
    }
}
