/*
 * Maps URL protocol definitions in both directions between package objects (UrlProtocolExtension
 * with its shell and DDE commands) and model objects (UrlProtocol, ShellCommandModel,
 * DdeCommandModel). Each public method walks its input, converts one protocol at a time through a
 * private converter, and keys the results by protocol name. Each private converter in turn
 * converts the protocol's nested shell commands and their DDE commands. The default shell command
 * and the linked application are not copied as objects. The default is carried by name and looked
 * up again in the newly built command list, and the application is reduced to its Id or first app
 * path and later looked up again among the package's applications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvevo.LibV;
using Lorvevo.LibV.IntegrationSubsystems;
using AppV5Builder.Helpers;
using BusinessLayer.DiffModel.AppV.Fta;

namespace AppV5Builder
{
    /// <summary>
    /// Holds only static methods. The two public methods are the entry points, and the private ones
    /// convert a single protocol, shell command or DDE command.
    /// </summary>
    internal class UrlProtocolsMapper
    {
        /// <summary>
        /// Results are keyed by Name, so two protocols with the same name make Dictionary.Add throw
        /// ArgumentException and nothing is returned. An empty input gives an empty list.
        /// </summary>
        public static List<UrlProtocol> ConnvertToListOfMgpUrlProtocols(IEnumerable<UrlProtocolExtension> urls)
        {
            var mgpUrlProtocols = new Dictionary<string, UrlProtocol>();

            foreach (var url in urls)
            {
                var mgpUrlProtocol = ConnvertToMgpUrlProtocol(url);
                mgpUrlProtocols.Add(mgpUrlProtocol.Name, mgpUrlProtocol);
            }
            return mgpUrlProtocols.Values.ToList();
        }

        /// <summary>
        /// Mirrors the method above for the model-to-package direction. The package is passed down
        /// so every created extension, shell command and DDE command is constructed with it. The
        /// return value is the dictionary's value collection, not a separate list.
        /// </summary>
        public static IEnumerable<UrlProtocolExtension> ConnvertToListOfAppVUrlProtocols(List<UrlProtocol> urls, AppVPackage package)
        {
            var urlProtocols = new Dictionary<string, UrlProtocolExtension>();
            foreach (var url in urls)
            {
                var urlProtocol = ConnvertToAppvUrlProtocol(url, package);
                urlProtocols.Add(urlProtocol.Name, urlProtocol);
            }
            return urlProtocols.Values;
        }

        private static UrlProtocol ConnvertToMgpUrlProtocol(UrlProtocolExtension url)
        {
            // Encoded package strings are unwrapped to their Unencoded text, and COM GUIDs become
            // nullable Guid values through the helper. The default command is recorded twice: by
            // name in DefaultShellCommandName, and as an object taken from the new command list
            // further down.
            var urlPotocol = new UrlProtocol()
            {
                Name = url.Name,
                ClassId = NullableConvertionHelper.GetGuid(url.ClassId),
                DefaultIcon = url.DefaultIcon.Unencoded,
                Description = url.Description,
                EditFlags = (uint?)url.EditFlags,
                FriendlyTypeName = url.FriendlyTypeName.Unencoded,
                AppUserModelId = url.AppUserModelId,
                ExplorerFlags = url.ExplorerFlags,
                ShellFolder = NullableConvertionHelper.GetGuid(url.ShellFolder),
                DefaultShellCommandName = url.DefaultShellCommand?.Name,
                UseOriginalUrlEncoding = url.UseOriginalUrlEncoding,
                SourceFilter = NullableConvertionHelper.GetGuid(url.SourceFilter),
                WebNavigableClassId = NullableConvertionHelper.GetGuid(url.WebNavigableClassId),
                InfoTip = url.InfoTip.Unencoded
            };

            // A null command list stays null on the model rather than becoming empty, which also
            // skips the default-command lookup below.
            if (url.ShellCommands != null)
            {
                urlPotocol.ShellCommands = new List<ShellCommandModel>();
                foreach (var urlProtocolShellCommand in url.ShellCommands)
                {
                    var shellCommandModel = InitShellCommand(urlProtocolShellCommand);
                    urlPotocol.ShellCommands.Add(shellCommandModel);
                }
            }

            // Matches on name ignoring case, so a package default named "Open" picks a model
            // command named "open". With no match the object stays null while
            // DefaultShellCommandName still holds the name.
            if (url.DefaultShellCommand != null && urlPotocol.ShellCommands != null)
            {
                urlPotocol.DefaultShellCommand =
                    urlPotocol.ShellCommands.FirstOrDefault(
                        c => c.Name.Equals(url.DefaultShellCommand.Name, StringComparison.InvariantCultureIgnoreCase));
            }

            return urlPotocol;
        }

        private static UrlProtocolExtension ConnvertToAppvUrlProtocol(UrlProtocol url, AppVPackage package)
        {
            // The braces after DefaultIcon, FriendlyTypeName and InfoTip are nested initializers.
            // They set Unencoded on the objects those properties already return instead of
            // assigning new ones. DefaultShellCommandName is not copied here; it is resolved
            // below.
            var urlPotocolExtension = new UrlProtocolExtension(package)
            {
                Name = url.Name,
                DefaultIcon = { Unencoded = url.DefaultIcon },
                ClassId = NullableConvertionHelper.GetComGuid(url.ClassId),
                Description = url.Description,
                EditFlags = (FileTypeAttributeFlags?)url.EditFlags,
                FriendlyTypeName = { Unencoded = url.FriendlyTypeName },
                AppUserModelId = url.AppUserModelId,
                ExplorerFlags = url.ExplorerFlags,
                ShellFolder = NullableConvertionHelper.GetComGuid(url.ShellFolder),
                UseOriginalUrlEncoding = url.UseOriginalUrlEncoding,
                SourceFilter = NullableConvertionHelper.GetComGuid(url.SourceFilter),
                WebNavigableClassId = NullableConvertionHelper.GetComGuid(url.WebNavigableClassId),
                InfoTip = { Unencoded = url.InfoTip }
            };

            // As in the other direction, a null command list stays null and an empty one stays
            // empty.
            if (url.ShellCommands != null)
            {
                urlPotocolExtension.ShellCommands = new List<UrlProtocolShellCommand>();
                foreach (var shellCommandModel in url.ShellCommands)
                {
                    var urlProtocolShellCommand = InitShellCommand(shellCommandModel, package);
                    urlPotocolExtension.ShellCommands.Add(urlProtocolShellCommand);
                }
            }

            // Resolved after the list is built so the default is an instance from this extension's
            // own command list; no name match leaves it null. The name is used, as it is what the
            // .mgp keeps.
            if (url.DefaultShellCommandName != null && urlPotocolExtension.ShellCommands != null)
            {
                urlPotocolExtension.DefaultShellCommand =
                    urlPotocolExtension.ShellCommands.FirstOrDefault(
                        c => c.Name.Equals(url.DefaultShellCommandName, StringComparison.InvariantCultureIgnoreCase));
            }

            return urlPotocolExtension;
        }

        private static UrlProtocolShellCommand InitShellCommand(ShellCommandModel shellCommandModel, AppVPackage package)
        {
            // Application is searched across every application of every entry in the package's
            // ApplicationsSubsystem, and the first match wins. The Id is compared when present,
            // otherwise the first AppPaths path, both ignoring case. For example, an application
            // with a null Id and first path "X\Tool.exe" matches a model path "x\TOOL.exe". No
            // match leaves Application null.
            return new UrlProtocolShellCommand(package)
            {
                Name = shellCommandModel.Name,
                FriendlyName = shellCommandModel.FriendlyName,
                SuppressionPolicy = (RestrictionPolicy?)shellCommandModel.SuppressionPolicy,
                HideInContextMenu = shellCommandModel.HideInContextMenu,
                IsExtended = shellCommandModel.IsExtended,
                Command = { Unencoded = shellCommandModel.Command },
                DdeCommand = InitDdeCommandInformation(shellCommandModel.DdeCommand, package),
                DropTargetClassId = NullableConvertionHelper.GetComGuid(shellCommandModel.DropTargetClassId),
                Application = package.IntegrationSubsystems.ApplicationsSubsystem.All.SelectMany(a => a.Applications)
                    .FirstOrDefault(a => a.Id != null ? string.Equals(a.Id.Unencoded, shellCommandModel.ApplicationPath, StringComparison.InvariantCultureIgnoreCase) : (a.AppPaths.Count > 0 && a.AppPaths[0] != null && string.Equals(a.AppPaths[0].ApplicationPath.Unencoded, shellCommandModel.ApplicationPath, StringComparison.InvariantCultureIgnoreCase))),
            };
        }

        /// <summary>
        /// Builds a model shell command from a package command, reducing the linked application to
        /// its Id, the key the reverse direction looks it up by.
        /// </summary>
        private static ShellCommandModel InitShellCommand(UrlProtocolShellCommand shellCommand)
        {
            var shellCommandModel = new ShellCommandModel()
            {
                Name = shellCommand.Name,
                FriendlyName = shellCommand.FriendlyName,
                SuppressionPolicy = (uint?)shellCommand.SuppressionPolicy,
                HideInContextMenu = shellCommand.HideInContextMenu,
                IsExtended = shellCommand.IsExtended,
                Command = shellCommand.Command.Unencoded,
                DdeCommand = InitDdeCommandInformation(shellCommand.DdeCommand),
                DropTargetClassId = NullableConvertionHelper.GetGuid(shellCommand.DropTargetClassId)
            };

            // Id is preferred, as in ProgIDMapper. The first AppPaths entry is used only when Id is
            // null, and ApplicationPath stays null when neither exists.
            if (shellCommand.Application != null && shellCommand.Application.Id != null)
            {
                // The Unencoded text is stored, the same form the reverse lookup compares against.
                shellCommandModel.ApplicationPath = shellCommand.Application.Id.Unencoded;
            }
            else if (shellCommand.Application != null && shellCommand.Application.AppPaths.Count > 0 &&
                shellCommand.Application.AppPaths[0] != null)
            {
                shellCommandModel.ApplicationPath = shellCommand.Application.AppPaths[0].ApplicationPath.Unencoded;
            }

            return shellCommandModel;
        }

        private static UrlProtocolDdeCommandInformation InitDdeCommandInformation(DdeCommandModel ddeCommandModel, AppVPackage package)
        {
            // A missing DDE command maps to null rather than to an empty object, in both
            // directions.
            if (ddeCommandModel == null)
                return null;
            return new UrlProtocolDdeCommandInformation(package)
            {
                Application = ddeCommandModel.Application,
                Command = ddeCommandModel.Command,
                IfExec = ddeCommandModel.IfExec,
                Topic = ddeCommandModel.Topic
            };
        }

        private static DdeCommandModel InitDdeCommandInformation(UrlProtocolDdeCommandInformation ddeCommand)
        {
            // Same null rule as the overload above; the four DDE fields are copied unchanged.
            if (ddeCommand == null)
                return null;
            return new DdeCommandModel()
            {
                Application = ddeCommand.Application,
                Command = ddeCommand.Command,
                IfExec = ddeCommand.IfExec,
                Topic = ddeCommand.Topic
            };
        }
    }
}
