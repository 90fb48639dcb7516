using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("WellaVio.Tests")]
