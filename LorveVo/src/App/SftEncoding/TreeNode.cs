using System;
using System.Collections.Generic;

namespace App.SftEncoding
{
    /// <summary>
    /// Specifies a single node in a tree.
    /// </summary>
    internal sealed class TreeNode
    {
        private string fName;
        private string fPath;
        /// <summary>
        /// Calls stays null until it is assigned. CallCount is set separately and is not kept in
        /// step with Calls.Count.
        /// </summary>
        private IList<TreeNode> fCalls;
        private int fCallCount;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get { return fName; }
            set { fName = value; }
        }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path
        {
            get { return fPath; }
            set { fPath = value; }
        }

        /// <summary>
        /// Gets or sets the child nodes.
        /// </summary>
        /// <value>
        /// The child nodes.
        /// </value>
        public IList<TreeNode> Calls
        {
            get { return fCalls; }
            set { fCalls = value; }
        }

        /// <summary>
        /// Gets or sets the count.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public int CallCount
        {
            get { return fCallCount; }
            set { fCallCount = value; }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // This returns null while Name is unset.
            return Name;
        }
    }
}
