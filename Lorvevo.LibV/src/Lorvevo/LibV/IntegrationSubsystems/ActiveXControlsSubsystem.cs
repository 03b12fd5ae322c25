using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ActiveXControlsSubsystem : PackageExtensionSubsystemsBase<ActiveXControlExtension> {
        /// <summary>
        /// This list holds clones owned by this subsystem and exists for every configuration.
        /// </summary>
        internal IList<ActiveXControlExtension> activeXControls;

        /// <summary>
        /// ActiveX controls subsystem cannot be disabled or enabled.
        /// </summary>
        /// <value><c>true</c> in all cases.</value>
        /// <exception cref="System.InvalidOperationException">ActiveX controls subsystem cannot be enabled or disabled.</exception>
        public new bool Enabled
        {
            get { return true; }
            set { throw new InvalidOperationException("ActiveX controls subsystem cannot be enabled or disabled."); }
        }

        /// <summary>
        /// Returns collection of <see cref="ActiveXControlExtension" /> objects representing each ActiveX control in
        /// the subsystem.
        /// </summary>
        /// <remarks>
        /// You cannot add or remove ActiveX controls directly. To do that you need to use <see cref="Add" /> or <see cref="Remove" /> methods
        /// of this class.
        /// </remarks>
        public ReadOnlyCollection<ActiveXControlExtension> ActiveXControls { get { return new ReadOnlyCollection<ActiveXControlExtension>(activeXControls); } }

        /// <inheritdoc />
        internal ActiveXControlsSubsystem(AppVPackage package, string configuration) : base(package, configuration) {
            activeXControls = new List<ActiveXControlExtension>(10);
        }

        internal void EncodeManifest(XmlNode node, XmlNamespaceManager ns) {
            // Enabled always returns true, so this branch is never taken.
            if (!Enabled)
            {
                // The namespace URI comes from "appvsp2", but the prefix written is "appv".
                var sub = GetPackage().AppendElement("ActiveX", null, GetPackage().GetNamespaceMap()["appvsp2"], "appv");
                base.EncodeConfiguration(sub, ns);
                XmlHelper.InsertAfter(node, sub, null, true);
            }
        }

        /// <inheritdoc />
        public override ActiveXControlExtension Add(ActiveXControlExtension extension) {
            if (extension == null)
                return null;

            // A duplicate returns the caller's instance, not the stored clone.
            if (activeXControls.Contains(extension))
                return extension;

            // Unlike the other extension subsystems, the clone is not bound to a configuration
            // name.
            var clone = extension.Clone();
            activeXControls.Add(clone);

            return clone;
        }

        /// <inheritdoc />
        public override void Remove(ActiveXControlExtension extension) {
            if (extension == null)
                return;

            ActiveXControlExtension existing = null;
            // Removal matches by Equals and removes the stored instance, not the argument.
            foreach (var activeXControl in ActiveXControls)
            {
                if (activeXControl.Equals(extension))
                {
                    existing = activeXControl;
                    break;
                }
            }

            if (existing == null)
                return;

            activeXControls.Remove(existing);
        }
    }
}
