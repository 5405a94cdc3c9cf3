namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// One validation finding: its severity, the object it was raised on, the property it is about
    /// and the text shown to the user.
    /// </summary>
    public class ValidationMessage
    {
        /// <summary>
        /// The message of a validation that found nothing.
        /// </summary>
        public static readonly ValidationMessage Success = new ValidationMessage(MessageType.Warning, null, string.Empty, string.Empty);

        public ValidationMessage(MessageType type, object validationObject, string propertyName, string message)
        {
            Type = type;
            ValidationObject = validationObject;
            PropertyName = propertyName;
            Message = message;
        }

        public MessageType Type { get; }

        public object ValidationObject { get; }

        public string PropertyName { get; }

        public string Message { get; }

        /// <summary>
        /// The findings this message holds: none for Success, else the message itself.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ValidationMessage> GetAllMessages()
        {
            if (!ReferenceEquals(this, Success))
            {
                yield return this;
            }
        }

        public override string ToString() => Message;
    }
}
