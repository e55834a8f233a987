namespace BravaTia.Shared.Public
{
    public delegate void AppendConsoleText(string text);

    /// <summary>
    /// A WinForms control that shows command output as it arrives; callers cast it to Control and
    /// Invoke the delegate on its UI thread.
    /// </summary>
    public interface IInteractiveControl
    {
        AppendConsoleText AppendConsoleTextDelegate { get; }
    }
}
