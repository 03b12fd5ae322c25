/*
 * Turns command-line arguments into actions on a shared MainWindowViewModel: open a package with a
 * transform, create a new empty file, or open one path. DataContextModel must be assigned before
 * ParseCmdCommand runs, because every branch that acts calls through it. The result is true when a
 * command ran and false when nothing matched.
 */
using System;
using Tordadex.MsiEditor.Wpf.ViewModels;

namespace Tordadex.MsiEditor.Wpf.CmdCommand
{
    /// <summary>
    ///     MsiEditor cmd command manager.
    /// </summary>
    public static class CmdCommandManager
    {
        /// <summary>
        ///     The data context model.
        /// </summary>
        public static MainWindowViewModel DataContextModel;

        /// <summary>
        ///     Parses the cmd command.
        /// </summary>
        /// <param name="args">The arguments.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static bool ParseCmdCommand(string[] args)
        {
            // A switch is recognised at any position, but each one also checks the total argument
            // count. "-mst" needs exactly three items and "-openclean" must stand alone; any other
            // count throws ArgumentOutOfRangeException.
            for (int i = 0; i < args.Length; i++)
            {
                var command = args[i];
                switch (command)
                {
                    case "-mst":
                        if (args.Length != 3)
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                        i++;
                        var packagePath = args[i];
                        i++;
                        var transformPath = args[i];
                        // For ["-mst", "a.msi", "b.mst"], i advances twice and OpenFileCommand
                        // receives the array {"a.msi", "b.mst"}.
                        DataContextModel.OpenFileCommand.Execute(new[] { packagePath, transformPath });
                        return true;
                    case "-openclean":
                        if (args.Length != 1)
                        {
                            throw new ArgumentOutOfRangeException();
                        }
                        DataContextModel.CreateNewFileCommand.Execute(null);
                        return true;
                }
            }

            // When no switch matched, a single argument is opened as a path; zero or several plain
            // arguments return false.
            if (args.Length == 1)
            {
                DataContextModel.OpenFileCommand.Execute(args[0]);
                return true;
            }
            return false;
        }
    }
}
