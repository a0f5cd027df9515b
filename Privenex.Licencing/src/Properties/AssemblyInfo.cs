using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Privenex.Licencing.Tests")]
