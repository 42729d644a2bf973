using System;

namespace BelriBex
{
    [Serializable()]
    public class LoginException : Exception
    {
        /// <summary>
        /// The message becomes Exception.Message; no inner exception is kept.
        /// </summary>
        public LoginException(string msg) : base(msg)
        {
        }
    }
}
