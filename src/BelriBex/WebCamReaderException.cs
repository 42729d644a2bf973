/*
 * Exception for camera failures that carries a message type, which callers use to choose between a
 * warning and an error dialog.
 */
using System;

namespace BelriBex
{
    [Serializable()]
    public class WebCamReaderException : Exception
    {
        #region consts
        /// <summary>
        /// Values for MessageType. The constructor stores whatever integer it is given without
        /// checking it.
        /// </summary>
        public const Int32 WARNING_MESSAGE = 0;
        public const Int32 ERROR_MESSAGE = 1;
        #endregion

        #region private fields
        private int messageType;
        #endregion

        #region properties
        public Int32 MessageType
        {
            get
            {
                return messageType;
            }
        }
        #endregion

        #region constructors
        public WebCamReaderException(String msg, Int32 msgType)
            : base(msg)
        {
            this.messageType = msgType;
        }
        #endregion
    }
}
