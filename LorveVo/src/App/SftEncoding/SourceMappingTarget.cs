using System;
using System.Linq;
using LorveVo.LibV.Structures;

namespace App.SftEncoding
{
    /// <summary>
    /// Specifies a virtual path together with its source.
    /// </summary>
    internal sealed class SourceMappingTarget : VfsMappingTarget
    {
        private string fSource;

        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>
        /// The source.
        /// </value>
        public string Source
        {
            get { return fSource; }
            set { fSource = value; }
        }

        /// <summary>
        /// Creates a copy of this instance.
        /// </summary>
        /// <returns>A copy of this instance.</returns>
        public SourceMappingTarget Duplicate()
        {
            // Unlike the base Clone, this copy also carries Source.
            SourceMappingTarget copy = new SourceMappingTarget();

            copy.Attributes = this.Attributes;
            copy.MappingAttributes = this.MappingAttributes;
            copy.RawVirtualPath = this.RawVirtualPath;
            copy.Source = this.Source;

            return copy;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="SourceMappingTarget"/> class.
        /// </summary>
        public SourceMappingTarget()
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="SourceMappingTarget"/> class using the given parameters.
        /// </summary>
        /// <param name="basicTargetVirtualPath">The basic target virtual path.</param>
        public SourceMappingTarget(VfsMappingTarget basicTargetVirtualPath) 
        {
            // Source is not taken from the argument and stays null. A null argument throws
            // NullReferenceException here.
            this.Attributes = basicTargetVirtualPath.Attributes;
            this.MappingAttributes = basicTargetVirtualPath.MappingAttributes;
            // The raw path is copied as is, so no prefix handling runs again.
            this.RawVirtualPath = basicTargetVirtualPath.RawVirtualPath;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // When Source or the path is null, this falls back to the default type name instead of
            // printing a partial mapping.
            if (Source == null)
                return base.ToString();
            if (RawVirtualPath == null)
                return base.ToString();

            return String.Concat(Source, " -> ", this.RawVirtualPath, " (", this.MappingAttributes.ToString(), " : " , this.Attributes.ToString(), ")");
        }
    }
}
