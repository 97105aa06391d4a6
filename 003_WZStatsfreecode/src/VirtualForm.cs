/*
 * Contract for showing and hiding a loading panel, each with an optional message.
 */
namespace WZStats_freecode
{
    public interface VirtualForm
    {
        void ShowLoadingPanel(string message = "");
        void HideLoadingPanel(string message = "");
    }

}
