/*
 * Button choices sit in the low four bits and icons in the next four, so one of each combines with
 * |; icon values share bits (ICONEXCLAMATION is ICONHAND | ICONQUESTION), so compare the whole
 * icon nibble.
 */
namespace Server.Installer.Bootstrapper.Utilities
{
    /// <summary>
    /// Win32 MessageBox flags carried in Burn's UIHint.
    /// </summary>
    public static class MB
    {
        public const int OK = 0x00;
        public const int OKCANCEL = 0x01;
        public const int YESNOCANCEL = 0x03;
        public const int YESNO = 0x04;
        public const int ICONHAND = 0x10;
        public const int ICONQUESTION = 0x20;
        public const int ICONEXCLAMATION = 0x30;
        public const int ICONASTERISK = 0x40;
    }
}
