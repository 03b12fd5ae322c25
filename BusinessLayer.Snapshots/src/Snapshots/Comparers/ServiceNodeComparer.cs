/*
 * Equality comparer that treats two service elements as the same when their type, pathName,
 * startMode and startName attributes match. It suits LINQ set operations or dictionaries keyed by
 * service XElements. Any other attribute is ignored.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
  internal class ServiceNodeComparer : IEqualityComparer<XElement>
  {
    /// <summary>
    /// Same reference, including both null, is equal and a single null is not. Values compare
    /// ordinally and a missing attribute counts as an empty string, so a missing startName equals
    /// startName="".
    /// </summary>
    public bool Equals(XElement x, XElement y)
    {
      if (x == y) return true;
      if (x == null || y == null) return false;
    
      var x_path = x.Attribute("pathName") != null ? x.Attribute("pathName").Value : "" ;   
      var x_startmode = x.Attribute("startMode") != null ? x.Attribute("startMode").Value : "" ;   
      var x_startname = x.Attribute("startName") != null ? x.Attribute("startName").Value : "";
      var x_type= x.Attribute("type") != null ? x.Attribute("type").Value : "" ;
      
      var y_path = y.Attribute("pathName") != null ? y.Attribute("pathName").Value : "" ;   
      var y_startmode = y.Attribute("startMode") != null ? y.Attribute("startMode").Value : "" ; 
      var y_startname = y.Attribute("startName") != null ? y.Attribute("startName").Value : "";
      var y_type= y.Attribute("type") != null ? y.Attribute("type").Value : "" ;

      // ReSharper disable once ArrangeRedundantParentheses
      return ((x_type == y_type) && ( x_path == y_path ) && ( x_startmode == y_startmode  )  && ( x_startname == y_startname ));
    }

    /// <summary>
    /// Hashes the type, pathName, startMode and startName attributes, the same ones Equals compares;
    /// an absent attribute counts as an empty string.
    /// </summary>
    public int GetHashCode(XElement obj)
    {
      if (obj == null) return 0;
      unchecked
      {
        // Each hash is folded in as h*31 + next in the order type, pathName, startMode, startName;
        // unchecked lets the products wrap on overflow instead of throwing.
        return ((((string)obj.Attribute("type") ?? "").GetHashCode() * 31 + ((string)obj.Attribute("pathName") ?? "").GetHashCode()) * 31
          + ((string)obj.Attribute("startMode") ?? "").GetHashCode()) * 31 + ((string)obj.Attribute("startName") ?? "").GetHashCode();
      }
    }
  }
}
