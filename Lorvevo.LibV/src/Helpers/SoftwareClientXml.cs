/*
 * Reads and writes the software-client section of a package manifest, which holds browser, e-mail,
 * media player, instant messaging and Java VM registrations. ReadSoftwareClients selects each
 * category's elements and hands them to a matching decode method, which wraps every node in a
 * registration object and appends it to the subsystem's list. WriteSoftwareClientExtensions builds
 * an extension element holding a SoftwareClients child filled from a subsystem's five collections.
 * SaveSoftwareClients decides whether to remove the document's SoftwareClients section, rebuild it
 * from the given subsystem, or rebuild it from the package's internal subsystem, and copies the
 * result in.
 */
namespace Helpers
{
    using System.Xml;
    using Lorvevo.LibV;
    using Lorvevo.LibV.IntegrationSubsystems;

    internal static class SoftwareClientXml
    {
        /// <summary>
        /// Builds one BrowserRegistrationExtension per node and appends the accepted ones to
        /// BrowserList in document order. A null or empty node list adds nothing. Nothing here
        /// checks for an entry already in the list, so reading the same manifest twice into one
        /// subsystem adds each browser twice.
        /// </summary>
        private static void Decode50SoftwareClientsBrowserElements(
            XmlNodeList browsers,
            XmlNamespaceManager xmlNamespaceManager,
            AppVPackage appvPackage,
            SoftwareClientsSubsystem subsystem,
            string sourceXmlFileKey = null)
        {
            if ((browsers != null) && (browsers.Count > 0))
            {
                foreach (XmlNode node in browsers)
                {
                    // The object initializer runs after the constructor, so SourceConfiguration
                    // always ends up equal to sourceXmlFileKey, and is null when the caller passes
                    // no key.
                    var registration = new BrowserRegistrationExtension(node, xmlNamespaceManager, appvPackage, sourceXmlFileKey)
                    {
                        SourceConfiguration = sourceXmlFileKey
                    };

                    // A shell open command without an application skips this element only; later
                    // Browser elements are still read.
                    if ((registration.ShellOpenCommand != null) && (registration.ShellOpenCommand.Application == null))
                    {
                        continue;
                    }

                    subsystem.BrowserList.Add(registration);
                }
            }
        }

        /// <summary>
        /// Works like the browser decoder, but an e-mail registration can be dropped for two
        /// reasons. Either its own open command or its mailto handler's open command lacks an
        /// application. A registration with no open command, or no mailto handler at all, passes
        /// both checks and is kept.
        /// </summary>
        private static void Decode50SoftwareClientsEmailElements(
            XmlNodeList emails,
            XmlNamespaceManager xmlNamespaceManager,
            AppVPackage appvPackage,
            SoftwareClientsSubsystem subsystem,
            string sourceXmlFileKey = null)
        {
            if ((emails != null) && (emails.Count > 0))
            {
                foreach (XmlNode node in emails)
                {
                    var registration = new EmailRegistrationExtension(node, xmlNamespaceManager, appvPackage, sourceXmlFileKey)
                    {
                        SourceConfiguration = sourceXmlFileKey
                    };

                    // Same skip as for browsers: an incomplete e-mail registration is left out and
                    // later EMail elements are still read.
                    if ((registration.ShellOpenCommand != null) && (registration.ShellOpenCommand.Application == null))
                    {
                        continue;
                    }

                    // The mailto handler is checked separately. An application missing there also
                    // skips this element, even when the main open command is complete.
                    if ((registration.MailToRegistration != null) && (registration.MailToRegistration.ShellOpenCommand != null) && (registration.MailToRegistration.ShellOpenCommand.Application == null))
                    {
                        continue;
                    }

                    subsystem.EmailClientList.Add(registration);
                }
            }
        }

        /// <summary>
        /// Unlike browsers and e-mail clients, media players get no completeness check, so every
        /// selected node becomes a list entry.
        /// </summary>
        private static void Decode50SoftwareClientsMediaPlayerElements(
            XmlNodeList mediaplayers,
            XmlNamespaceManager xmlNamespaceManager,
            AppVPackage appvPackage,
            SoftwareClientsSubsystem subsystem,
            string sourceXmlFileKey = null)
        {
            if ((mediaplayers != null) && (mediaplayers.Count > 0))
            {
                foreach (XmlNode node in mediaplayers)
                {
                    var registration = new MediaPlayerRegistrationExtension(node, xmlNamespaceManager, appvPackage, sourceXmlFileKey)
                    {
                        SourceConfiguration = sourceXmlFileKey
                    };

                    subsystem.MediaPlayerList.Add(registration);
                }
            }
        }

        /// <summary>
        /// Same pattern as the media player decoder: every InstantMessaging node is added to
        /// InstantMessengerList without a completeness check.
        /// </summary>
        private static void Decode50SoftwareClientsInstantMessengerElements(
            XmlNodeList instantMessengers,
            XmlNamespaceManager xmlNamespaceManager,
            AppVPackage appvPackage,
            SoftwareClientsSubsystem subsystem,
            string sourceXmlFileKey = null)
        {
            if ((instantMessengers != null) && (instantMessengers.Count > 0))
            {
                foreach (XmlNode node in instantMessengers)
                {
                    var registration = new InstantMessagingRegistrationExtension(node, xmlNamespaceManager, appvPackage, sourceXmlFileKey)
                    {
                        SourceConfiguration = sourceXmlFileKey
                    };

                    subsystem.InstantMessengerList.Add(registration);
                }
            }
        }

        /// <summary>
        /// Same pattern again for JavaVirtualMachine nodes, which all go to JavaVMList unchecked.
        /// </summary>
        private static void Decode50SoftwareClientsJavaVmElements(
            XmlNodeList javavms,
            XmlNamespaceManager xmlNamespaceManager,
            AppVPackage appvPackage,
            SoftwareClientsSubsystem subsystem,
            string sourceXmlFileKey = null)
        {
            if ((javavms != null) && (javavms.Count > 0))
            {
                foreach (XmlNode node in javavms)
                {
                    var registration = new JavaVMRegistrationExtension(node, xmlNamespaceManager, appvPackage, sourceXmlFileKey)
                    {
                        SourceConfiguration = sourceXmlFileKey
                    };

                    subsystem.JavaVMList.Add(registration);
                }    
            }
        }

        /// <summary>
        /// Each XPath is relative to the given node, so only SoftwareClients elements that are
        /// direct children of it are read. The namespace manager must map the "appv" prefix, or
        /// SelectNodes throws. Categories are decoded in a fixed order: browsers, e-mail, media
        /// players, instant messaging, Java VMs. Each one's entries land in its own list, so this
        /// order only affects when a failure in a later category would stop the read.
        /// </summary>
        internal static void ReadSoftwareClients(
            XmlNode document,
            XmlNamespaceManager xmlNamespaceManager,
            AppVPackage appvPackage,
            SoftwareClientsSubsystem subsystem,
            string sourceXmlFileKey = null)
        {
            var browsers = document.SelectNodes("appv:SoftwareClients/appv:Browser", xmlNamespaceManager);
            Decode50SoftwareClientsBrowserElements(browsers, xmlNamespaceManager, appvPackage, subsystem, sourceXmlFileKey);

            var emails = document.SelectNodes("appv:SoftwareClients/appv:EMail", xmlNamespaceManager);
            Decode50SoftwareClientsEmailElements(emails, xmlNamespaceManager, appvPackage, subsystem, sourceXmlFileKey);

            var mediaplayers = document.SelectNodes("appv:SoftwareClients/appv:MediaPlayer", xmlNamespaceManager);
            Decode50SoftwareClientsMediaPlayerElements(mediaplayers, xmlNamespaceManager, appvPackage, subsystem, sourceXmlFileKey);

            var instantMessengers = document.SelectNodes("appv:SoftwareClients/appv:InstantMessaging", xmlNamespaceManager);
            Decode50SoftwareClientsInstantMessengerElements(instantMessengers, xmlNamespaceManager, appvPackage, subsystem, sourceXmlFileKey);

            var javavms = document.SelectNodes("appv:SoftwareClients/appv:JavaVirtualMachine", xmlNamespaceManager);
            Decode50SoftwareClientsJavaVmElements(javavms, xmlNamespaceManager, appvPackage, subsystem, sourceXmlFileKey);
        }

        /// <summary>
        /// Returns early when all five collections are empty, so no empty SoftwareClients extension
        /// is ever produced. Otherwise it creates an AppV.SoftwareClient extension element and
        /// appends a SoftwareClients element under it. It then appends each registration's node,
        /// using the "appv" prefix and the namespace the package maps to that prefix. The filled
        /// extension goes under the given node last.
        /// </summary>
        internal static void WriteSoftwareClientExtensions(
            XmlNode document,
            XmlNamespaceManager xmlNamespaceManager,
            AppVPackage appvPackage,
            SoftwareClientsSubsystem subsystem,
            ApplicationsSubsystem appSubsystem)
        {
            if ((subsystem.Browsers.Count == 0) &&
                (subsystem.EmailClients.Count == 0) &&
                (subsystem.InstantMessengers.Count == 0) &&
                (subsystem.JavaVMs.Count == 0) &&
                (subsystem.MediaPlayers.Count == 0))
            {
                // no extensions needed
                return;
            }

            var clientsExtension = ManifestExtensionBase.CreateExtensionElement(xmlNamespaceManager, appvPackage, "AppV.SoftwareClient", AppVFormatVersion.Version50, "appv");
            var clients = appvPackage.AppendElement("SoftwareClients", clientsExtension, appvPackage.GetNamespaceMap()["appv"], "appv");

            // Output order is e-mail clients, browsers, media players, instant messengers, Java
            // VMs. This differs from the read order, so a read-then-write round trip regroups the
            // children in this order.
            if (subsystem.EmailClients.Count > 0)
            {
                foreach (EmailRegistrationExtension reg in subsystem.EmailClients)
                {
                    var node = reg.ToXmlNode("appv");
                    XmlHelper.AppendChildIfNotAlreadyPresent(clients, node, null, true);
                }
            }

            if (subsystem.Browsers.Count > 0)
            {
                foreach (BrowserRegistrationExtension reg in subsystem.Browsers)
                {
                    var node = reg.ToXmlNode("appv");
                    XmlHelper.AppendChildIfNotAlreadyPresent(clients, node, null, true);
                }
            }

            if (subsystem.MediaPlayers.Count > 0)
            {
                foreach (MediaPlayerRegistrationExtension reg in subsystem.MediaPlayers)
                {
                    var node = reg.ToXmlNode("appv");
                    XmlHelper.AppendChildIfNotAlreadyPresent(clients, node, null, true);
                }
            }

            if (subsystem.InstantMessengers.Count > 0)
            {
                foreach (InstantMessagingRegistrationExtension reg in subsystem.InstantMessengers)
                {
                    var node = reg.ToXmlNode("appv");
                    XmlHelper.AppendChildIfNotAlreadyPresent(clients, node, null, true);
                }
            }

            if (subsystem.JavaVMs.Count > 0)
            {
                foreach (JavaVMRegistrationExtension reg in subsystem.JavaVMs)
                {
                    var node = reg.ToXmlNode("appv");
                    XmlHelper.AppendChildIfNotAlreadyPresent(clients, node, null, true);
                }
            }

            // Attaching happens only after every child has been added. The section is therefore
            // built while detached and joins the document in one step.
            XmlHelper.AppendChildIfNotAlreadyPresent(document, clientsExtension, null, true);
        }

        /// <summary>
        /// One of three paths is taken. The section is removed when both the internal and the given
        /// subsystem are empty and a section exists. It is rebuilt from the given subsystem when
        /// UseInternalSubsystemExtensionsOnEncoding is false. Otherwise it is rebuilt from the
        /// package's internal subsystem, but only if that one has entries.
        /// </summary>
        internal static void SaveSoftwareClients(
            XmlNode document,
            XmlNamespaceManager xmlNamespaceManager,
            AppVPackage appvPackage,
            SoftwareClientsSubsystem subsystem,
        ApplicationsSubsystem appSubsystem)
        {
            // Null when the document has no SoftwareClients element yet. The removal branch below
            // needs it to be non-null; the writing branches create it.
            var subsystemNode = document.SelectSingleNode("appv:SoftwareClients", xmlNamespaceManager);

            // Removal needs all ten collections to be empty. For example, with no browsers in the
            // given subsystem but one browser in the internal subsystem, the section stays and
            // control falls through to the writing branches.
            if ((appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Browsers.Count == 0) &&
                (appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.EmailClients.Count == 0) &&
                (appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.InstantMessengers.Count == 0) &&
                (appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.JavaVMs.Count == 0) &&
                (appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.MediaPlayers.Count == 0) &&
                (subsystem.Browsers.Count == 0) &&
                (subsystem.EmailClients.Count == 0) &&
                (subsystem.InstantMessengers.Count == 0) &&
                (subsystem.JavaVMs.Count == 0) &&
                (subsystem.MediaPlayers.Count == 0) &&
                (subsystemNode != null))
            {
                // remove nodes
                document.RemoveChild(subsystemNode);
                return;
            }

            // This path writes from the subsystem passed in. It runs even when that subsystem is
            // empty, in which case WriteSoftwareClientExtensions adds nothing to the scratch
            // element.
            if (!subsystem.UseInternalSubsystemExtensionsOnEncoding)
            {
                // A detached Extensions element serves as scratch space. Only the matching child
                // is copied into the section.
                var extension = appvPackage.AppendElement("Extensions", null, xmlNamespaceManager.LookupNamespace("appv"), string.Empty);
                WriteSoftwareClientExtensions(extension, xmlNamespaceManager, appvPackage, subsystem, appSubsystem);
                // An existing SoftwareClients element is reused. Otherwise a new one is created in
                // the "appv" namespace and appended. AppendChild returns the appended node, so
                // subsystemNode points at it afterwards.
                subsystemNode = subsystemNode ?? document.AppendChild(document.OwnerDocument.CreateElement("appv:SoftwareClients", xmlNamespaceManager.LookupNamespace("appv")));
                // SelectMatchingNode is applied to the scratch element with an empty name and the
                // "appv" namespace. Whatever node it returns is appended under the section through
                // AppendChildIfNotAlreadyPresent.
                XmlHelper.AppendChildIfNotAlreadyPresent(subsystemNode, XmlHelper.SelectMatchingNode(extension, string.Empty, xmlNamespaceManager.LookupNamespace("appv")), null, true);
            }
            else
            {
                // When the internal subsystem is empty, nothing is written on this path and an
                // existing section is left as it is.
                if ((appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Browsers.Count > 0) ||
                    (appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.EmailClients.Count > 0) ||
                    (appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.InstantMessengers.Count > 0) ||
                    (appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.JavaVMs.Count > 0) ||
                    (appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.MediaPlayers.Count > 0))
                {
                    var extension = appvPackage.AppendElement("Extensions", null, xmlNamespaceManager.LookupNamespace("appv"), string.Empty);
                    // The internal software-client and application subsystems are passed here in
                    // place of the method's subsystem and appSubsystem parameters, so the given
                    // subsystem's entries are not written on this path.
                    WriteSoftwareClientExtensions(extension, xmlNamespaceManager, appvPackage, appvPackage.IntegrationSubsystems.SoftwareClientsSubsystem.Internal, appvPackage.IntegrationSubsystems.ApplicationsSubsystem.Internal);
                    // As in the other branch, the existing section is reused or a new one is
                    // created before the generated content is copied in.
                    subsystemNode = subsystemNode ?? document.AppendChild(document.OwnerDocument.CreateElement("appv:SoftwareClients", xmlNamespaceManager.LookupNamespace("appv")));
                    XmlHelper.AppendChildIfNotAlreadyPresent(subsystemNode, XmlHelper.SelectMatchingNode(extension, string.Empty, xmlNamespaceManager.LookupNamespace("appv")), null, true);
                }
            }
        }
    }
}
