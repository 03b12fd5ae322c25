/*
 * Minimal contracts for a permission target and one access rule: path and object kind, then SID,
 * inheritance and propagation flags, and a text form of the rights.
 */
using System;
using System.Security.AccessControl;

namespace BusinessLayer.Permissions.Interfaces {
    public interface IPermissionObject {
        string Path { get; }
        PermissonType Type { get; }
    }

    public interface IPermissionRule {
        string SID { get; }
        InheritanceFlags Inherit { get; }
        PropagationFlags Propagate { get; }
        string RightsString();
    }
}
