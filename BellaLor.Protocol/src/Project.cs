using System.Reflection;
using System.Runtime.InteropServices;

[assembly: ComVisible(false)]
[assembly: AssemblyTitle("BellaLor.Protocol")]
[assembly: AssemblyDescription("BellaLor driver protocol: scanner, HTTP client and installer")]
[assembly: AssemblyCompany("BellaLor.net")]
[assembly: AssemblyProduct("BellaLor")]
[assembly: AssemblyFileVersion("18.0.339.38104")]
[assembly: AssemblyInformationalVersion("18.0.339.38104")]
[assembly: AssemblyVersion("18.0.339.38104")]
