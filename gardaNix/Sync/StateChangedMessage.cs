/*
 * Carries an optional read-only message; the parameterless constructor leaves Message null.
 */
namespace gardaNix.Sync
{
    internal class StateChangedMessage
    {
        public StateChangedMessage()
        {
        }

        public StateChangedMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
