using System.Runtime.CompilerServices;

// The server's rule tests (tests/Server.Tests) read the internal request parsers and replies.
[assembly: InternalsVisibleTo("Server.Tests")]
