using System;
using System.Collections.Generic;
using System.Linq;
using LorveVo.LibV.Exceptions;
using App.SftEncoding;

namespace LorveVo.LibV.Structures
{
	/// <summary>
	/// Describes the contents of an SFT, normally at runtime.
	/// </summary>
	public class VirtualEnvironmentConfiguration : IDisposable
	{
		private Guid _id;
		internal SequencerVersion sequencerVersion;
		internal ClientVersion requiredClient;
		private VirtualRegistryKey _registry;
		private IList<VirtualService> _virtualServices;
		private ICollection<TreeNode> _isolationRules;
		private ICollection<string> _objectExclusions;
		private bool _isDisposed;
		private SftFileformatVersion _packageVersion;
		private bool _isLocked;
        private bool _is64BitPackage;
		private bool _hasDecodingErrors;

		internal SftFileformatVersion FileformatVersion
		{
			get { return _packageVersion; }
			set { _packageVersion = value; }
		}

		/// <summary>
		/// Creates the default configuration of a virtual environment.  
		/// </summary>
		/// <param name="sftFile">Reference to the SFT file using this configuration</param>
		internal VirtualEnvironmentConfiguration (SftPackage sftFile)
		{
			this.Id = Guid.NewGuid ();

			// Init registry
			VirtualRegistryKey reg = new VirtualRegistryKey ("REGISTRY");
			// XOR flips the flag rather than clearing it, so the result depends on the flag's
			// state in a new key; OR is used for HKLM and HKCU below.
			reg.RegistryAttributes ^= VirtualRegistryAttributes.CapturedWhileMonitoring;
			reg.InExplicitSystemRegistry = true;
			reg._parentEnvironment = this;

			// HKLM
			VirtualRegistryKey hklm = new VirtualRegistryKey ("MACHINE");
			hklm.RegistryAttributes |= VirtualRegistryAttributes.CapturedWhileMonitoring;
			hklm.InExplicitSystemRegistry = true;

			// HKCU
			VirtualRegistryKey hkcu = new VirtualRegistryKey ("USER");
			hkcu.RegistryAttributes |= VirtualRegistryAttributes.CapturedWhileMonitoring;
			hkcu.InExplicitSystemRegistry = true;
			hkcu.Default = null;

			// Add children
			reg.Add (hklm);
			reg.Add (hkcu);
			VirtualRegistry = reg;

		    _packageVersion = sftFile.FileformatVersion;
			// A format version without a case here leaves sequencerVersion and requiredClient
			// null; CloneForPackage carries null values over.
			switch (_packageVersion)
			{
				case SftFileformatVersion.Version2xTo3x:
					sequencerVersion = new SequencerVersion (3, 0, 0, 0);
					requiredClient = new ClientVersion (3, 1, 0, 0);
					break;
				case SftFileformatVersion.Version4x:
					sequencerVersion = new SequencerVersion (4, 0, 0, 0);
					requiredClient = new ClientVersion (3, 1, 0, 0);
					break;
				case SftFileformatVersion.Version45:
					sequencerVersion = new SequencerVersion (4, 5, 0, 1485);
					requiredClient = new ClientVersion (3, 1, 0, 0);
					break;
                case SftFileformatVersion.Version46:
                    sequencerVersion = new SequencerVersion(4, 6, 0, 1523);
					requiredClient = new ClientVersion (3, 1, 0, 0);
					break;
			}

			// Init collections
			VirtualServices = new List<VirtualService> ();
			_isolationRules = new List<TreeNode> ();
			// Object exclusions are read from the resource text, one entry per CRLF-separated
			// line, with empty lines dropped.
			SetDefaultObjectExclusions ();
		}

		/// <summary>
		/// Leaves every field at its default. CloneForPackage fills the fields itself, and
		/// _objectExclusions stays null until it is set.
		/// </summary>
		internal VirtualEnvironmentConfiguration ()
		{
			
		}

		#region Properties

		/// <summary>
		/// A unique ID for this environment. Defaults to a Guid.NewGuid string
		/// </summary>
		public Guid Id
		{
			get { return _id; } 
			internal set { _id = value; }
		}

		///<summary>
		/// Sequencer version used when building the SFT
		///</summary>
		public SequencerVersion Sequencer
		{
			get { return sequencerVersion; }
		}

		///<summary>
		/// This is the minimum required client version to run the SFT.
		///</summary>
		public ClientVersion RequiredClient
		{
			get { return requiredClient; }
		}

		internal bool IsLocked
		{
			get { return _isLocked; }
			set { _isLocked = value; }
		}

        /// <summary>
		/// Indicates whether the packaged image was a 64-bit image.
		/// </summary>
		public bool Is64BitPackage
		{
			get { return _is64BitPackage; }
			set { _is64BitPackage = value; }
		}

		/// <summary>
		/// Registry database. This includes exported keys and values at predefined locations (where the virtual database starts)
		/// </summary>
		public VirtualRegistryKey VirtualRegistry
		{
			get { return _registry; } 
			internal set { _registry = value; }
		}

		/// <summary>
		/// List of virtual services
		/// </summary>
		public IList<VirtualService> VirtualServices
		{
			get { return _virtualServices; }
			internal set { _virtualServices = value; }
		}

		/// <summary>
		/// Rules that describe object isolation
		/// </summary>
		internal ICollection<TreeNode> ObjectExclusionRules
		{
			get { return _isolationRules; }
			set { _isolationRules = value; }
		}

		/// <summary>
		/// Excluded objects from capture
		/// </summary>
		public ICollection<string> ObjectExclusions
		{
			get { return _objectExclusions; } 
			internal set { _objectExclusions = value; }
		}

		/// <summary>
		/// Reset object exclusions to default
		/// </summary>
		public void SetDefaultObjectExclusions ()
		{
			string[] exceptions = MessageStrings.SecondaryMessage.Split (new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

			// Create object exclusions
			_objectExclusions = new List<string> (exceptions);
		}

		/// <summary>
		/// Indicates if there were errors while decoding SFT object streams
		/// </summary>
		public bool HasDecodingErrors
		{
			get { return _hasDecodingErrors; } 
			internal set { _hasDecodingErrors = value; }
		}
		#endregion
		#region Dispose
		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}
		/// <summary>
		/// Only records disposal. No resources are released, and repeated calls do nothing.
		/// </summary>
		private void Dispose (bool disposing)
		{
			if (_isDisposed) return;

			_isDisposed = true;
		}
		#endregion

		/// <summary>
		/// Creates an independent copy of the registry structures in this configuration.
		/// </summary>
		/// <returns>A seperate copy of the registry</returns>
		private VirtualRegistryKey CloneRegistry (VirtualEnvironmentConfiguration env)
		{
			// Iterative depth-first copy: each stack level holds the source key, its clone, the
			// index of the next sub key to visit and whether that key's direct children were
			// already copied. The four stacks are always pushed and popped together, so they stay
			// the same depth.
			Stack<VirtualRegistryKey> oldStack = new Stack<VirtualRegistryKey> ();
			Stack<VirtualRegistryKey> newStack = new Stack<VirtualRegistryKey> ();
			Stack<int> idxStack = new Stack<int> ();
			Stack<bool> copiedStack = new Stack<bool> ();

			VirtualRegistryKey oldReg = _registry;
			int index = 0;
			bool childrenCopied = false;

			// The root's own sub keys and values are added by the loop's first pass, so the root
			// is cloned without its contents here.
			VirtualRegistryKey newRoot = oldReg.CloneForEnvironment (false, env);
			VirtualRegistryKey newParent = newRoot;

			do
			{
				// Children are copied once per node, when it is first entered; on return from a
				// sub key the flag comes back as true, so its sub keys and values are not added a
				// second time.
				if (childrenCopied == false)
				{
					foreach (VirtualRegistryKey sub in oldReg.Keys)
					{
						newParent.Add (sub.CloneForEnvironment (false, env));
					}

					foreach (VirtualRegistryValue val in oldReg.Values)
					{
						newParent.Add (val.CloneForEnvironment (env));
					}

					childrenCopied = true;
				}

				if (oldReg.Keys.Count > index)
				{
					// Descend into the next sub key
					oldStack.Push (oldReg);
					idxStack.Push (index);
					copiedStack.Push (childrenCopied);
					newStack.Push (newParent);
					oldReg = oldReg.Keys [index];
					// The clone of the sub key is found by name in the new parent, so this relies
					// on sub key names being unique within a parent.
					newParent = newParent.GetKey (oldReg.Name);
					index = 0;
					childrenCopied = false;
				}
				else
				{
					// End of sub keys for this node
					if (oldStack.Count == 0)
					{
						break;
					}

					oldReg = oldStack.Pop ();
					newParent = newStack.Pop ();
					// Resume with the sibling after the sub key just finished; for example,
					// returning from Keys[2] continues at index 3.
					index = idxStack.Pop () + 1; // Increase index so we skip the sub key we just processed
					childrenCopied = copiedStack.Pop ();
				}
			}
			while (oldReg != null);

			return newRoot;
		}

		/// <summary>
		/// Creates an independent copy of this virtual environment.
		/// </summary>
		/// <returns>A duplicate of this configuration</returns>
		internal VirtualEnvironmentConfiguration CloneForPackage (SftPackage package = null)
		{
			VirtualEnvironmentConfiguration newEnv = new VirtualEnvironmentConfiguration ();

			// Immutable structures
			newEnv._id = _id;
			// The version objects are rebuilt from their parts so that the copy does not share
			// instances with this configuration.
			newEnv.requiredClient = requiredClient == null ? null : new ClientVersion( requiredClient.major, requiredClient.minor, requiredClient.patch, requiredClient.build);
			newEnv.sequencerVersion = sequencerVersion == null ? null : new SequencerVersion( sequencerVersion.major, sequencerVersion.minor, sequencerVersion.patch, sequencerVersion.build );
			newEnv.IsLocked = IsLocked;
            newEnv.Is64BitPackage = Is64BitPackage;
			newEnv.FileformatVersion = FileformatVersion;

			// Copy registry
			newEnv._registry = _registry == null ? null : CloneRegistry (newEnv);

			// Copy services
			if (_virtualServices != null)
			{
				newEnv._virtualServices = new List<VirtualService> (_virtualServices.Count);
				foreach (VirtualService serv in _virtualServices)
				{
					newEnv._virtualServices.Add (serv.Clone ());
				}
			}

			// Copy isolation structures
			if (_isolationRules != null)
			{
				newEnv._isolationRules = new List<TreeNode> (_isolationRules.Count);
				foreach (TreeNode eRule in _isolationRules)
				{
					newEnv._isolationRules.Add (eRule.CloneEssential ());
				}
			}

			// copy options
			newEnv._objectExclusions = new List<string> (_objectExclusions);
			newEnv.HasDecodingErrors = HasDecodingErrors;
			return newEnv;
		}
	}
}
