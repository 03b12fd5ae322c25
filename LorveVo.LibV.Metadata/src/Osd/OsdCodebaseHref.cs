using System;
using System.Text;
using LorveVo.LibV.Core.Common;

namespace LorveVo.LibV.Metadata.Osd
{
  /// <summary>
  ///  used to parse an HREF (from the SOFTPKG element) to and from its respective sections/elements.
  /// </summary>
  public class OsdCodebaseHref
  {
    /// <summary>
    /// The protocol from the Href (RTSPS, RTSP, HTTP, HTTPS, or FILE);
    /// </summary>
    public string Protocol
    {
      get { return protocol; }
      set { protocol = value; }
    }
    private string protocol;

    /// <summary>
    /// Obtains the DNS name of the GMS Server from the HREF URL
    /// </summary>
    public string Server
    {
      get { return softGridServer; }
      set { softGridServer = value; }
    }
    private string softGridServer;

    /// <summary>
    ///  Obtains the port number to use from the HREF if it exists
    /// </summary>
    public string Port
    {
      get { return port; }
      set { port = value; }
    }
    private string port;

    /// <summary>
    /// Obtains the subdirectory from the HREF URL or UNC path if it exists.
    /// </summary>
    public string Subdirectory
    {
      get { return subdirectory; }
      set { subdirectory = value; }
    }
    private string subdirectory;

    /// <summary>
    /// Obtains the sft name off the href where .sft is not included.
    /// </summary>
    public string SftName
    {
      get { return sftName; }
      set { sftName = value; }
    }
    private string sftName;

    /// <summary>
    /// Gets the full href from the information in this instance.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      StringBuilder result = new StringBuilder();
      bool isFileProtocol = false;
      bool isSubdirUrl = false;

      //set our href string
      if (Protocol != null)
      {
        // Protocol is emitted exactly as stored, so "rtsps" and "RTSPS" round-trip with their
        // original case.
        result.Append(Protocol + "://");
        isFileProtocol = (Protocol.ToLowerInvariant().Equals("file"));
      }
      if (Server != null)
      {
        if (isFileProtocol)
        {
          result.Append(@"\\");
        }
        result.Append(Server);
        if (isFileProtocol)
        {
          result.Append(@"\");
        }
      }
      // Port is left out for file URLs and when there is no protocol, since neither form carries a
      // port.
      if (Port != null && Protocol != null && !isFileProtocol)
      {
        result.Append(":" + Port);
      }
      if (!string.IsNullOrEmpty(Subdirectory))
      {
        // With no protocol the subdirectory is treated as a local or UNC path and closed with a
        // backslash.
        if (Protocol == null)
        {
          result.Append(Subdirectory);
          result.Append(@"\");
        }
        else if (isFileProtocol)
        {
          result.Append(Subdirectory);
          // A file subdirectory that already uses forward slashes is closed with a forward slash
          // so separators stay consistent.
          isSubdirUrl = Subdirectory.Contains("/");
          result.Append(isSubdirUrl ? @"/" : @"\");
        }
        else
        {
          result.Append("/" + Subdirectory + "/");
        }
      }
      if (SftName != null)
      {
        if (!isFileProtocol && Subdirectory == null)
        {
          result.Append("/");
        }
        result.Append(SftName);
      }
      return result.ToString();
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="hrefString">A valid codebase href (.sft loaded from fileserver if href is invalid).</param>
    public OsdCodebaseHref(string hrefString)
    {
      // A null or empty href leaves every part null, and ToString then returns an empty string.
      if (string.IsNullOrEmpty(hrefString))
      {
        this.Protocol = null;
        this.Server = null;
        this.SftName = null;
        this.Port = null;
        this.Subdirectory = null;
        return;
      }

      //check to see if it is a valid HREF
      string upperHref = hrefString.ToUpperInvariant();
      if (upperHref.StartsWith("RTSPS://") || upperHref.StartsWith("RTSP://") || upperHref.StartsWith("HTTP://") || upperHref.StartsWith("HTTPS://"))
      {
        //server/subdirectory/sft.sft
        string[] segments = hrefString.Split(new char[] { '/' }, 3, StringSplitOptions.RemoveEmptyEntries);
        ParseOsdCodebase(segments);//parse the remaining segments
      }
      else if (upperHref.StartsWith("FILE://"))
      {
        // The protocol text is taken from the input, so its original case is preserved.
        Protocol = hrefString.Substring(0, 4); //"FILE"
        // The upper-case copy is passed alongside so prefix and separator checks ignore case while
        // the parts keep the original text.
        ParseFileCodebase(hrefString.Substring(7), upperHref.Substring(7));//strip off FILE://
      }
      else if (upperHref.StartsWith("/"))
      {
        //if we have a relative URL put in default file server information
        SftName = hrefString.Substring(1);
        Protocol = "RTSPS";
        Server = "%SFT_SOFTGRIDSERVER%";
        Port = "322";
      }
      else
      {
        // Anything without a recognised scheme is read as a file path, e.g. a bare UNC path.
        Protocol = "FILE";
        ParseFileCodebase(hrefString, upperHref);
      }
    }
    private void ParseOsdCodebase(string[] segments)
    {
      Protocol = segments[0].TrimEnd(':');

      //check for port number
      if (segments[1].Contains(":"))
      {
        string[] serverSegments = segments[1].Split(':');
        Server = serverSegments[0];
        Port = serverSegments[1];
      }
      else
      {
        Server = segments[1];
        Port = null;
      }

      if (segments.Length > 2)
      {
        //get the subdirectory from .sft
        if (segments[2].Contains("/"))
        {
          // "dir/sub/app.sft" gives subdirectory "dir/sub" and name "app.sft"; a segment without a
          // slash sets only the name.
          Subdirectory = segments[2].Substring(0, segments[2].LastIndexOf('/'));
        }
        SftName = segments[2].Substring(segments[2].LastIndexOf('/') + 1);
      }
    }

    private void ParseFileCodebase(string href, string hrefUpper)
    {
      string[] servers;
      if (!hrefUpper.StartsWith(@"\\"))
      {
        Server = null;
        // Backslashes win when both kinds are present, so "C:\pkgs/app.sft" splits at the
        // backslash.
        int lastSlashIndex = hrefUpper.LastIndexOf((hrefUpper.Contains(@"\") ? '\\' : '/'));
        if (lastSlashIndex > -1)
        {
          Subdirectory = href.Substring(0, lastSlashIndex);
          SftName = href.Substring(lastSlashIndex + 1);
        }
        else
        {
          SftName = href;
        }
        return;
      }
      //cut off \\
      href = href.Replace('/', '\\');
      servers = href.Substring(2).Split(new char[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
      // A UNC path with only a server and no share or file leaves Server, Subdirectory and SftName
      // unset.
      if (servers.Length >= 2)
      {
        Server = servers[0];

        int lastSlashIndex = servers[1].LastIndexOf('\\');

        if (lastSlashIndex > -1)
        {
          Subdirectory = servers[1].Substring(0, lastSlashIndex);
          SftName = servers[1].Substring(lastSlashIndex + 1);
        }
        else
        {
          SftName = servers[1];
        }
      }

    }

  }
}
