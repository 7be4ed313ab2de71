// The project's ViewMessage (kinds of message a view model sends its page).
namespace PriviRo.ViewModels
{
    /// <summary>
    /// Underlying values follow declaration order, ERROR 0 to Work 5.
    /// </summary>
    public enum ViewMessage
    {
        ERROR,
        WARNING,
        INFO,
        SUCCESS,
        Message,
        Work
    }
}
