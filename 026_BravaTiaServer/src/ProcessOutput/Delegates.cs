/*
 * Callback signatures for received process output and for a completed command.
 */
namespace BravaTia.Server.ProcessOutput
{
    public delegate void DataReceivedHandler(object sender, DataReceivedEventArgs e);

    public delegate void CommandCompleted(ProgressForm progressForm);
}
