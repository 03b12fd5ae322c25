/*
 * Identifies a feature–component pairing by its two identifiers. A key can be built from two IDs,
 * from a FeatureComponentRecord, or from one string holding both IDs.
 */
using System;

using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core
{
	internal class FeatureComponentKey : IEquatable<FeatureComponentKey>
	{
		private readonly Identifier feature;
		private readonly Identifier component;
		
		public FeatureComponentKey(Identifier featureId, Identifier componentId)
		{
			this.feature = featureId;
			this.component = componentId;
		}
		
		public FeatureComponentKey(FeatureComponentRecord record)
		{
			feature = record.Feature;
			component = record.Component;
		}
		
		public FeatureComponentKey(string id)
		{
			// The string is split on single spaces and must give exactly two parts. "F1 C1" gives
			// feature F1 and component C1, but "F1  C1" (two spaces) gives three parts and throws.
			string[] arr = id.Split(' ');
			if (arr.Length != 2)
				throw new ArgumentException("ID should be in format \"FeatureId ComponentId\"", "id");
			feature = new Identifier(arr[0]);
			component = new Identifier(arr[1]);
		}
		
		public Identifier FeatureId
		{
			get { return feature; }
		}
		
		public Identifier ComponentId
		{
			get { return component; }
		}
		
		public bool Equals(FeatureComponentKey other)
		{
			// Two keys count as equal when the hashes of their newline-joined IDs match.
			return GetHashCode() == other.GetHashCode();
		}
		
		public override int GetHashCode()
		{
			return (feature + "\n" + component).GetHashCode();
		}
	}
}
