namespace AppV5Builder
{
    using AppV5Builder.Helpers;
    using BusinessLayer.DiffModel.AppV.Fta;
    using Lorvevo.LibV;
    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.IntegrationSubsystems;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Mapper class to support mapping of App-V programmatic identifier with the progID model.
    /// </summary>
    internal class ProgIDMapper
    {
        /// <summary>
        /// Converts the list of <see cref="ProgrammaticIdentifier"/> to a list of <see cref="ProgIDModel"/>.
        /// </summary>
        /// <param name="progIDs">The Programmatic Identifiers to convert.</param>
        /// <returns>The converted list of <see cref="ProgIDModel"/>.</returns>
        public static List<ProgIDModel> ConnvertToListOfMgpProgID(IEnumerable<ProgrammaticIdentifier> progIDs)
        {
            // Keyed by Name, which is the only key the link pass can use. The output order follows
            // the dictionary's values, not the input.
            Dictionary<string, ProgIDModel> tempProgId = new Dictionary<string, ProgIDModel>();
            // progIDs is enumerated twice, so a lazily built sequence runs twice and must yield
            // the same items both times.
            foreach (ProgrammaticIdentifier progId in progIDs)
            {
                ProgIDModel mgpProgId = ConnvertToMgpProgID(progId);
                // Add throws ArgumentException on a duplicate name, so the input must hold each
                // Name once. A null Name also throws.
                tempProgId.Add(mgpProgId.Name, mgpProgId);
            }

            // Second pass: every model must exist before links are set, so a link can point to an
            // identifier that appears later in the input. Links are set by name, never by copying
            // the source object, so the result refers only to new models.
            foreach (ProgrammaticIdentifier progId in progIDs.Where(p => p.CurrentVersionProgId != null))
            {
                // A link is set only when both names were converted. A link to an identifier
                // outside this batch is dropped and leaves CurrentVersionProgId unset. The name is
                // set too, as only it is saved in the .mgp and read back by the reverse mapping.
                if (tempProgId.ContainsKey(progId.CurrentVersionProgId.Name) && tempProgId.ContainsKey(progId.Name))
                {
                    tempProgId[progId.Name].CurrentVersionProgId = tempProgId[progId.CurrentVersionProgId.Name];
                    tempProgId[progId.Name].CurrentVersionProgIdName = progId.CurrentVersionProgId.Name;
                }
            }

            return tempProgId.Values.ToList();
        }

        /// <summary>
        /// Converts the list of <see cref="ProgIDModel"/> to a list of <see cref="ProgrammaticIdentifier"/>
        /// for the provided App-V <paramref name="package"/>.
        /// </summary>
        /// <param name="progIDs">The Programmatic Identifiers to convert.</param>
        /// <param name="package">The App-V package in which to create the new <see cref="ProgrammaticIdentifier"/>.</param>
        /// <returns>The converted list of <see cref="ProgrammaticIdentifier"/>.</returns>
        public static IEnumerable<ProgrammaticIdentifier> ConnvertToListOfAppVProgID(List<ProgIDModel> progIDs, AppVPackage package)
        {
            Dictionary<string, ProgrammaticIdentifier> tempProgId = new Dictionary<string, ProgrammaticIdentifier>();
            foreach (ProgIDModel progId in progIDs)
            {
                ProgrammaticIdentifier appVProgId = ConnvertToAppVProgID(progId, package);
                // A duplicate or null Name throws here too, so names must be unique within the
                // list.
                tempProgId.Add(appVProgId.Name, appVProgId);
            }

            // Same two-pass rule as the model direction: links are resolved by
            // CurrentVersionProgIdName after every identifier is built, and names outside the
            // batch are skipped.
            foreach (ProgIDModel progId in progIDs.Where(p => p.CurrentVersionProgIdName != null))
            {
                if (tempProgId.ContainsKey(progId.CurrentVersionProgIdName) && tempProgId.ContainsKey(progId.Name))
                {
                    tempProgId[progId.Name].CurrentVersionProgId = tempProgId[progId.CurrentVersionProgIdName];
                }
            }

            // Returns the dictionary's live value collection, not a copy.
            return tempProgId.Values;
        }

        /// <summary>
        /// Converts an App-V <paramref name="progID"/> to a Mgp.Dtat <see cref="ProgIDModel"/>.
        /// </summary>
        /// <param name="progID">The App-V Programmatic Identifier to convert.</param>
        /// <returns>The converted Mgp.Dtat Programmatic Identifier.</returns>
        private static ProgIDModel ConnvertToMgpProgID(ProgrammaticIdentifier progID)
        {
            ProgIDModel progId = new ProgIDModel();
            progId.Name = progID.Name;
            progId.DefaultIcon = progID.DefaultIcon.Unencoded;
            progId.Description = progID.Description;
            // The flags enum goes through int before uint, so a flag value with the high bit set
            // becomes a large uint, for example -1 becomes 4294967295.
            progId.EditFlags = progID.EditFlags.HasValue ? (uint?)(int)progID.EditFlags : null;
            progId.FriendlyTypeName = progID.FriendlyTypeName.Unencoded;
            progId.AppUserModelId = progID.AppUserModelId;
            progId.BrowserFlags = progID.BrowserFlags;
            progId.DefaultShellCommandName = progID.DefaultShellCommandName;
            progId.IsInsertable = progID.IsInsertable;
            progId.InfoTip = progID.InfoTip.Unencoded;
            // Protocol is carried only when ClassId has a value. A protocol on an identifier
            // without a class id is dropped.
            if (progID.ClassId.HasValue)
            {
                progId.ClassId = progID.ClassId.Value.GetValidGuid();
                if (progID.Protocol != null)
                {
                    progId.Protocol = InitComStdFileEditingProtocol(progID.Protocol);
                }
            }
            if (progID.ShellCommands != null)
            {
                progId.ShellCommands = new List<ShellCommandModel>();
                foreach (ShellCommand sc in progID.ShellCommands)
                {
                    ShellCommandModel shellCommand = InitShellCommand(sc);
                    progId.ShellCommands.Add(shellCommand);
                }
            }
            // The default command is matched by name against the converted list, ignoring case, so
            // it points to a copied command and not the source object. If no name matches, it
            // stays null.
            if (progID.DefaultShellCommand != null && progId.ShellCommands != null)
            {
                // A command with a null Name throws NullReferenceException in this lookup.
                progId.DefaultShellCommand = progId.ShellCommands.FirstOrDefault(c => c.Name.Equals(progID.DefaultShellCommand.Name, StringComparison.InvariantCultureIgnoreCase));
            }

            return progId;
        }

        /// <summary>
        /// Converts a Mgp.Dtat <paramref name="progID"/> to an App-V <see cref="ProgrammaticIdentifier"/>.
        /// </summary>
        /// <param name="progID">The Programmatic Identifier model to convert.</param>
        /// <param name="package">The App-V package in which to create the new <see cref="ProgrammaticIdentifier"/>.</param>
        /// <returns>The converted App-V Programmatic Identifier.</returns>
        private static ProgrammaticIdentifier ConnvertToAppVProgID(ProgIDModel progID, AppVPackage package)
        {
            ProgrammaticIdentifier progId = new ProgrammaticIdentifier(package);
            progId.Name = progID.Name;
            progId.DefaultIcon.Unencoded = progID.DefaultIcon;
            progId.Description = progID.Description;
            // Reverse of the cast above: uint to int to enum, so 4294967295 comes back as -1 and
            // keeps the same bits.
            progId.EditFlags = progID.EditFlags.HasValue ? (FileTypeAttributeFlags?)(int)progID.EditFlags : null;
            progId.FriendlyTypeName.Unencoded = progID.FriendlyTypeName;
            progId.AppUserModelId = progID.AppUserModelId;
            progId.BrowserFlags = progID.BrowserFlags;
            progId.DefaultShellCommandName = progID.DefaultShellCommandName;
            progId.IsInsertable = progID.IsInsertable;
            progId.InfoTip.Unencoded = progID.InfoTip;
            // As in the reverse mapping, a protocol without a ClassId is not carried over.
            if (progID.ClassId.HasValue)
            {
                progId.ClassId = new ComGuid(progID.ClassId.Value);
                if (progID.Protocol != null)
                {
                    progId.Protocol = InitComStdFileEditingProtocol(progID.Protocol, package);
                }
            }
            if (progID.ShellCommands != null)
            {
                progId.ShellCommands = new List<ShellCommand>();
                foreach (ShellCommandModel sc in progID.ShellCommands)
                {
                    ShellCommand shellCommand = InitShellCommand(sc, package);
                    progId.ShellCommands.Add(shellCommand);
                }
            }
            // Same as the other direction: the default must refer to a command in the new package,
            // so it is found by case-insensitive name and stays null when absent.
            if (progID.DefaultShellCommand != null && progId.ShellCommands != null)
            {
                progId.DefaultShellCommand = progId.ShellCommands.FirstOrDefault(c => c.Name.Equals(progID.DefaultShellCommand.Name, StringComparison.InvariantCultureIgnoreCase));
            }

            return progId;
        }

        /// <summary>
        /// Initializes an App-V shell command for the provided App-V <paramref name="package"/>.
        /// </summary>
        /// <param name="shellCommandModel">The shell command model from which to initialize the App-V shell command</param>
        /// <param name="package">The package to init the shell command for.</param>
        /// <returns>The initialized <see cref="ShellCommand"/>.</returns>
        private static ShellCommand InitShellCommand(ShellCommandModel shellCommandModel, AppVPackage package)
        {
            return new ShellCommand(package)
            {
                Name = shellCommandModel.Name,
                FriendlyName = shellCommandModel.FriendlyName,
                HideInContextMenu = shellCommandModel.HideInContextMenu,
                IsExtended = shellCommandModel.IsExtended,
                SuppressionPolicy = shellCommandModel.SuppressionPolicy.HasValue ? (RestrictionPolicy?)shellCommandModel.SuppressionPolicy : null,
                Command = { Unencoded = shellCommandModel.Command },
                DdeCommand = InitDdeCommandInformation(shellCommandModel.DdeCommand, package),
                DropTargetClassId = NullableConvertionHelper.GetComGuid(shellCommandModel.DropTargetClassId),
                Application = package.IntegrationSubsystems.ApplicationsSubsystem.All.SelectMany(a => a.Applications).FirstOrDefault(a => a.Id != null ? string.Equals(a.Id.Unencoded, shellCommandModel.ApplicationPath, StringComparison.InvariantCultureIgnoreCase) : (a.AppPaths.Count > 0 && a.AppPaths[0] != null && string.Equals(a.AppPaths[0].ApplicationPath.Unencoded, shellCommandModel.ApplicationPath, StringComparison.InvariantCultureIgnoreCase)))
            };
        }

        /// <summary>
        /// Initializes a shell command model from the existing App-V <paramref name="shellCommand"/>.
        /// </summary>
        /// <param name="shellCommand">The App-V <see cref="ShellCommand"/> for which to create the corresponding shell command model.</param>
        /// <returns>The initialized <see cref="ShellCommandModel"/>.</returns>

        private static ShellCommandModel InitShellCommand(ShellCommand shellCommand)
        {
            ShellCommandModel shellCommandModel = new ShellCommandModel()
            {
                Name = shellCommand.Name,
                FriendlyName = shellCommand.FriendlyName,
                HideInContextMenu = shellCommand.HideInContextMenu,
                IsExtended = shellCommand.IsExtended,
                SuppressionPolicy = shellCommand.SuppressionPolicy.HasValue ? (uint?)(int)shellCommand.SuppressionPolicy : null,
                Command = shellCommand.Command.Unencoded,
                DdeCommand = InitDdeCommandInformation(shellCommand.DdeCommand),
                DropTargetClassId = NullableConvertionHelper.GetGuid(shellCommand.DropTargetClassId),
            };

            // Id is preferred. The first AppPaths entry is used only when Id is null, and
            // ApplicationPath stays unset when neither exists.
            if (shellCommand.Application != null && shellCommand.Application.Id != null)
            {
                shellCommandModel.ApplicationPath = shellCommand.Application.Id.Unencoded;
            }
            else if (shellCommand.Application != null && shellCommand.Application.AppPaths.Count > 0 && shellCommand.Application.AppPaths[0] != null)
            {
                shellCommandModel.ApplicationPath = shellCommand.Application.AppPaths[0].ApplicationPath.Unencoded;
            }

            return shellCommandModel;
        }

        /// <summary>
        /// Creates an App-V <see cref="ComStdFileEditingProtocol"/> for the specified <paramref name="package"/>.
        /// </summary>
        /// <param name="protocol">The model from which to initialize an App-V <see cref="ComStdFileEditingProtocol"/>.</param>
        /// <param name="package">The App-V package in which to initialize the protocol.</param>
        /// <returns>The initialized <see cref="ComStdFileEditingProtocol"/>.</returns>
        private static ComStdFileEditingProtocol InitComStdFileEditingProtocol(ComStdFileEditingProtocolModel protocol, AppVPackage package)
        {
            ComStdFileEditingProtocol protocolToSet = new ComStdFileEditingProtocol(package);
            protocolToSet.ServerPath.Unencoded = protocol.ServerPath;
            // Verbs keep their order and their Index and Value. A null Verbs list throws.
            foreach (OleVerbModel verb in protocol.Verbs)
            {
                OleVerb oleVerb = new OleVerb(package);
                oleVerb.Index = verb.Index;
                oleVerb.Value = verb.Value;
                protocolToSet.Verbs.Add(oleVerb);
            }
            return protocolToSet;
        }

        /// <summary>
        /// Initializes a <see cref="ComStdFileEditingProtocolModel"/> from an existing App-V <paramref name="protocol"/>.
        /// </summary>
        /// <param name="protocol">The App-V Protocol <see cref="ComStdFileEditingProtocol"/> from which to initialize a model.</param>
        /// <returns>The initialized <see cref="ComStdFileEditingProtocolModel"/>.</returns>
        private static ComStdFileEditingProtocolModel InitComStdFileEditingProtocol(ComStdFileEditingProtocol protocol)
        {
            ComStdFileEditingProtocolModel protocolModel = new ComStdFileEditingProtocolModel();
            protocolModel.ServerPath = protocol.ServerPath.Unencoded;
            // The model's Verbs collection must already exist after construction, because it is
            // added to without being created.
            foreach (OleVerb verb in protocol.Verbs)
            {
                OleVerbModel oleVerbModel = new OleVerbModel();
                oleVerbModel.Index = verb.Index;
                oleVerbModel.Value = verb.Value;
                protocolModel.Verbs.Add(oleVerbModel);
            }

            return protocolModel;
        }

        /// <summary>
        /// Initializes an App-V <see cref="DdeCommandInformation"/> from an existing <paramref name="ddeCommandModel"/>.
        /// </summary>
        /// <param name="ddeCommandModel">The model from which to initialize the App-V <see cref="DdeCommandInformation"/>.</param>
        /// <param name="package">The App-V package in which to initialize the command information.</param>
        /// <returns>The initialized <see cref="DdeCommandInformation"/>.</returns>
        private static DdeCommandInformation InitDdeCommandInformation(DdeCommandModel ddeCommandModel, AppVPackage package)
        {
            // A missing DDE command stays missing in both directions.
            if (ddeCommandModel == null)
            {
                return null;
            }

            return new DdeCommandInformation(package)
            {
                Application = ddeCommandModel.Application,
                Command = ddeCommandModel.Command,
                IfExec = ddeCommandModel.IfExec,
                Topic = ddeCommandModel.Topic
            };
        }

        /// <summary>
        /// Initializes a <see cref="DdeCommandModel"/> from an existing App-V <paramref name="ddeCommand"/>.
        /// </summary>
        /// <param name="ddeCommand">The App-V <see cref="DdeCommandInformation"/> from which to initialize a model.</param>
        /// <returns>The initialized <see cref="DdeCommandModel"/>.</returns>
        private static DdeCommandModel InitDdeCommandInformation(DdeCommandInformation ddeCommand)
        {
            if (ddeCommand == null)
            {
                return null;
            }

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
