using System.Reflection;

[assembly: AssemblyTitle("NordeVel")]
[assembly: AssemblyProduct("NordeVel")]
[assembly: AssemblyVersion("2.44.4.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("NordeVel.Tests")]
