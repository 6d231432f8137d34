using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AutoTuner.Tests")]
