using System.Runtime.CompilerServices;

// the tests build the file model and the .appv container directly (the package itself stays behind the licence)
[assembly: InternalsVisibleTo("Lorvevo.Tests")]
