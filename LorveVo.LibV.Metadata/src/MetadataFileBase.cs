/*
 * Abstract base for metadata files, holding only an untyped Tag object.
 */
using System.Diagnostics.Contracts;

namespace LorveVo.LibV.Metadata
{
		public abstract class MetadataFileBase
		{
			private object _tag;
			public object Tag
			{
				get { return _tag; }
				set { _tag = value; }
			}
			
			protected MetadataFileBase()
			{
			}
		}
}
