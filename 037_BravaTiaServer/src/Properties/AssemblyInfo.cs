using System.Runtime.CompilerServices;

// The server's rule tests (tests/Server.Tests) read the internal request parsers and replies.
[assembly: InternalsVisibleTo("Server.Tests")]
// The listener/service job tests (tests/ServerListeners.Tests) start the internal listeners as SeltaNo.Start does.
[assembly: InternalsVisibleTo("ServerListeners.Tests")]
// The UI-protocol job tests (tests/ServerUi.Tests) start the customer mapper and call the request processors.
[assembly: InternalsVisibleTo("ServerUi.Tests")]
// The DAL round-trip tests (tests/ServerDal.Tests) call the internal repository reads through the server's session factory.
[assembly: InternalsVisibleTo("ServerDal.Tests")]
