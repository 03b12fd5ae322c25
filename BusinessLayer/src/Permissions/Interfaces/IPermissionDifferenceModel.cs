/*
 * Contracts for a permission difference on a file, directory or registry key: the object with its
 * rules, each with an include choice and a change state. IsIncluded is the only settable member,
 * so a rule can be included or excluded without touching the compared data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.AccessControl;

namespace BusinessLayer.Permissions.Interfaces {
    public interface IPermissionDifferenceObject {
        string Path { get; }
        PermissonType Type { get; }
        IEnumerable<IPermissionDifferenceRule> IRules { get; }

        string InfFileString { get; }
        /// <summary>
        /// A uint, so this count can never be negative.
        /// </summary>
        uint IncludedRulesCount { get;  }
    }

    public interface IPermissionDifferenceRule {
        IncExcl IsIncluded { get; set; }
        State State { get; }
        InheritanceFlags Inherit { get; }
        PropagationFlags Propagate { get; }
        string SID { get; }
        string Account { get; }
        bool IsWellKnown { get; }
        uint Am { get; }
        uint Xam { get; }
        string SDDL { get; }
        string RightsString();
        string OldRightsString();
    }
}
