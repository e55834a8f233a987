using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Waits until a private Xvfb display that has just named itself takes a client (compiled into each test project that
/// starts one). Under load its first client has been seen refused for a moment, and Windows Forms keeps that failure
/// for the whole process. The connection that opens stays open, so no client's leaving resets the server.
/// </summary>
static class TestDisplay
{
    [DllImport("libX11.so.6")]
    static extern IntPtr XOpenDisplay(string name);

    public static string WaitUntilOpen(string display)
    {
        for (int tries = 0; XOpenDisplay(display) == IntPtr.Zero; tries++)
        {
            if (tries == 100)
            {
                throw new InvalidOperationException("The X display " + display + " takes no client");
            }
            Thread.Sleep(100);
        }
        return display;
    }
}
