// The tests reach the part's internal classes (as the host's own commands do).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]
