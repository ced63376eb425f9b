/*
 * Callback signature for progress events, passing the sender and a ProgressEventArgs.
 */
namespace SuperMap.Update
{
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
}
