/*
 * Holds the data for a rename event: a subject object, a requested new name and a RenameTarget
 * value, all readable and replaceable through public properties.
 */
using System;

using LorveVo.LibV.Structures;

namespace App.SftEncoding
{
    internal sealed class RenameEventArgs : EventArgs
    {
        private Object m_caller;
        private string m_requestName;
        private RenameTarget m_UpdateTarget;

        public object Subject
        {
            get { return m_caller; }
            set { m_caller = value; }
        }

        public string NewName
        {
            get { return m_requestName; }
            set { m_requestName = value; }
        }

        public RenameTarget Target
        {
            get { return m_UpdateTarget; }
            set { m_UpdateTarget = value; }
        }

        /// <summary>
        /// The arguments fill Subject, NewName and Target in that order through the property
        /// setters, so caller becomes Subject and requestCookie becomes NewName.
        /// </summary>
        public RenameEventArgs(Object caller, string requestCookie, RenameTarget updateTarget)
        {
            Subject = caller;
            NewName = requestCookie;
            Target = updateTarget;
        }
    }
}
