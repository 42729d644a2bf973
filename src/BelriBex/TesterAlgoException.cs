/*
 * Exception carrying an integer error code and a localized message chosen from that code. The
 * constructor maps the code to text from the TesterAlgoErrors resources once and stores both.
 * Message is overridden to return that text, and isBadCalibrationWarning lets callers single out
 * the calibration-accuracy code.
 */
using System;

namespace BelriBex
{
    [Serializable()]
    public class TesterAlgoException : System.Exception
    {
        private string newMessage;
        private int errorCode;

        /// <summary>
        /// Returns the text chosen in the constructor instead of any base message.
        /// </summary>
        public override string Message {
            get {
                return newMessage;
            }
        }

        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        /// <summary>
        /// True only for CALIB_ACCURACY_ERROR; every other code, including NO_ERROR, gives false.
        /// </summary>
        public bool isBadCalibrationWarning() {
            return errorCode == (int) Connections.ErrorCode.CALIB_ACCURACY_ERROR;
        }

        /// <summary>
        /// The enum members are cast to int because the code arrives as a plain int. Any value not
        /// listed, such as a negative number or an unlisted enum member, falls to default and gets
        /// the UNEXPECTED_ERROR text. The raw code is stored either way.
        /// </summary>
        public TesterAlgoException(int errCode) {
            errorCode = errCode;
            switch (errCode) {
                // NO_ERROR yields an empty message rather than a resource text.
                case (int)Connections.ErrorCode.NO_ERROR: newMessage = ""; break;
                case (int)Connections.ErrorCode.AUTHENTICATE_ERROR: newMessage = Properties.TesterAlgoErrors.AUTHENTICATE_ERROR; break;
                case (int)Connections.ErrorCode.CALIB_ACCURACY_ERROR: newMessage = Properties.TesterAlgoErrors.CALIB_ACCURACY_ERROR; break;
                case (int)Connections.ErrorCode.CALIB_ERROR: newMessage = Properties.TesterAlgoErrors.CALIB_ERROR; break;
                case (int)Connections.ErrorCode.CALIB_POINT_ERROR: newMessage = Properties.TesterAlgoErrors.CALIB_POINT_ERROR; break;
                case (int)Connections.ErrorCode.DESERIALIZE_CALIB_ERROR: newMessage = Properties.TesterAlgoErrors.DESERIALIZE_CALIB_ERROR; break;
                case (int)Connections.ErrorCode.EYE_GAZE_ERROR: newMessage = Properties.TesterAlgoErrors.EYE_GAZE_ERROR; break;
                case (int)Connections.ErrorCode.HEAD_MOVEMENT_ERROR: newMessage = Properties.TesterAlgoErrors.HEAD_MOVEMENT_ERROR; break;
                case (int)Connections.ErrorCode.HEAD_ROTATION_ERROR: newMessage = Properties.TesterAlgoErrors.HEAD_ROTATION_ERROR; break;
                case (int)Connections.ErrorCode.IMGQ_BACKLIGHT_PRESENT: newMessage = Properties.TesterAlgoErrors.IMGQ_BACKLIGHT_PRESENT; break;
                case (int)Connections.ErrorCode.IMGQ_BAD_FACE_ILLUMINATION: newMessage = Properties.TesterAlgoErrors.IMGQ_BAD_FACE_ILLUMINATION; break;
                case (int)Connections.ErrorCode.IMGQ_BAD_FACE_ZOOM: newMessage = Properties.TesterAlgoErrors.IMGQ_BAD_FACE_ZOOM; break;
                case (int)Connections.ErrorCode.IMGQ_FACE_NOT_CENTERED: newMessage = Properties.TesterAlgoErrors.IMGQ_FACE_NOT_CENTERED; break;
                case (int)Connections.ErrorCode.IMGQ_LOW_IMG_QUALITY: newMessage = Properties.TesterAlgoErrors.IMGQ_LOW_IMG_QUALITY; break;
                case (int)Connections.ErrorCode.IMGQ_NO_FACE: newMessage = Properties.TesterAlgoErrors.IMGQ_NO_FACE; break;
                case (int)Connections.ErrorCode.INIT_ERROR: newMessage = Properties.TesterAlgoErrors.INIT_ERROR; break;
                case (int)Connections.ErrorCode.PROCESS_FRAME_ERROR: newMessage = Properties.TesterAlgoErrors.PROCESS_FRAME_ERROR; break;
                case (int)Connections.ErrorCode.SERIALIZE_CALIB_ERROR: newMessage = Properties.TesterAlgoErrors.SERIALIZE_CALIB_ERROR; break;
                default: newMessage = Properties.TesterAlgoErrors.UNEXPECTED_ERROR; break;
            }
        }
    }
}
