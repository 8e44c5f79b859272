using System.Runtime.CompilerServices;

// The rule tests call the internal helpers of the statistics, newsletter and maintenance rules.
[assembly: InternalsVisibleTo("Marquee.Server.Tests")]
