using System.Runtime.CompilerServices;

// The firewall rules parser is internal; its tests reach it directly.
[assembly: InternalsVisibleTo("Builders.Tests")]
