using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Rennovel.Tests")]
