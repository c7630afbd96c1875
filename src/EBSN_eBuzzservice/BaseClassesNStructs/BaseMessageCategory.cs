/*
 * Abstract base for a message handler: a subclass's ProcessMessage turns a queue Message into an
 * eBuzzMessage and sets the protected fields that the properties below read back.
 */
#region Using Directives

using System.Messaging;

#endregion

namespace eBuzz.BaseClassesNStructs
{
    public abstract class BaseMessageCategory
    {
        #region Member Variables

        protected string messageFormatter;
        protected Message rawMessage;
        protected eBuzzMessage enrichedMessage;
        protected bool bValidMessage;

        #endregion

        #region Properties

        public abstract string MessageFormatter { get; set; }

        public bool IsValidMessage
        {
            get
            {
                // False until a subclass sets it, so callers read it only after ProcessMessage.
                return bValidMessage;
            }
        }

        public string MessageCatCode
        {
            get
            {
                // Reads the raw message, so it throws NullReferenceException until a subclass has
                // assigned rawMessage.
                return rawMessage.Label;
            }
        }

        #endregion

        #region Public Methods

        public abstract eBuzzMessage ProcessMessage(Message oMessage);

        #endregion
    }
}
