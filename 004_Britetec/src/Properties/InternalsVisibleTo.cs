using System.Runtime.CompilerServices;

// Added: the tests (tests/Britetec.Tests) reach the program's internal helpers and settings.
[assembly: InternalsVisibleTo("Britetec.Tests")]
