using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

// Information about this assembly is defined by the following attributes. 
// Change them to the values specific to your project.

[assembly: AssemblyTitle("AutotunerGUI")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("EVTADOR")]
[assembly: AssemblyProduct("Autotuner GUI")]
[assembly: AssemblyCopyright("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(false)]
[assembly: Guid("FC9335C3-8DBC-4C9B-A6E5-5028C1C02357")]
[assembly: AssemblyVersion("2.36.1.0")]
[assembly: AssemblyFileVersion("2.36.1.0")]
