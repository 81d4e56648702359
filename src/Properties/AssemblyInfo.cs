using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("SubPrint")]
[assembly: AssemblyProduct("SubPrint")]
[assembly: ComVisible(false)]
[assembly: Guid("5b0e6c1e-8a43-4d2f-9c7b-3f1d2a6e9b40")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("SubPrint.Tests")]
