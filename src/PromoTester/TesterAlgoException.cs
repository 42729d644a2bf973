/*
 * Wraps an integer status code from the tester algorithm in an exception whose Message is a text
 * chosen from the Properties.TesterAlgoErrors resources. The constructor stores the code and picks
 * that text once. The Message and ErrorCode properties then return the stored values without
 * recomputing them. Codes 1 through 17 each map to their own resource string, -1 yields an empty
 * message, and every other value gets the generic unexpected-error text.
 */
using System;

namespace PromoTester
{
    [Serializable]
    public class TesterAlgoException : System.Exception
    {
        /// <summary>
        /// A value of -1 is the success code, so an exception built with it carries an empty
        /// message rather than any error text.
        /// </summary>
        private const int ETALGO_OK = -1;
        private const int ERR_AUTHENTICATE = 1;
        private const int ERR_INIT_ETALGO = 2;
        private const int ERR_IMGQ_NO_FACE = 3;
        private const int ERR_IMGQ_BAD_FACE_ZOOM = 4;
        private const int ERR_IMGQ_FACE_NOT_CENTERED = 5;
        private const int ERR_IMGQ_BAD_FACE_ILLUMINATION = 6;
        private const int ERR_IMGQ_BACKLIGHT_PRESENT = 7;
        private const int ERR_IMGQ_LOW_IMG_QUALITY = 8;
        private const int ERR_PROCESS_FRAME = 9;
        private const int ERR_CALIBRATION_POINTS = 10;
        private const int ERR_CALIBRATION = 11;
        private const int ERR_EYE_GAZE = 12;
        private const int ERR_SERIALIZE_CALIB = 13;
        private const int ERR_DESERIALIZE_CALIB = 14;
        private const int ERR_HEAD_MOVEMENT = 15;
        private const int ERR_HEAD_ROTATION = 16;
        /// <summary>
        /// Code 17 is the only code isBadCalibrationWarning recognises; its text is the calibration
        /// accuracy message, not the general calibration one used for 11.
        /// </summary>
        private const int ERR_CALIB_POINTS = 17;

        /// <summary>
        /// Assigned only in the constructor and never null afterwards, since every branch sets it,
        /// even if only to an empty string.
        /// </summary>
        private string newMessage;
        private int errorCode;
        /// <summary>
        /// Overridden so callers see the resource text; the base constructor is given no message,
        /// so base.Message is never the one shown.
        /// </summary>
        public override string Message
        {
            get
            {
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
        /// Returns true only for code 17, letting a caller tell this calibration accuracy result
        /// apart from every other failure code.
        /// </summary>
        public bool isBadCalibrationWarning()
        {
            return (errorCode == ERR_CALIB_POINTS) ? true : false;
        }

        /// <summary>
        /// The code is stored unchanged even when it is unknown, so ErrorCode can still report
        /// values such as 0 or 18 that receive the unexpected-error text.
        /// </summary>
        public TesterAlgoException(int errCode) : base()
        {
            errorCode = errCode;
            if (errCode == ETALGO_OK)
            {
                this.newMessage = "";
            }
            else if (errCode == ERR_AUTHENTICATE)
            {
                this.newMessage = Properties.TesterAlgoErrors.AUTHENTICATE_ERROR;
            }
            else if (errCode == ERR_CALIB_POINTS)
            {
                this.newMessage = Properties.TesterAlgoErrors.CALIB_ACCURACY_ERROR;
            }
            else if (errCode == ERR_CALIBRATION)
            {
                this.newMessage = Properties.TesterAlgoErrors.CALIB_ERROR;
            }
            else if (errCode == ERR_CALIBRATION_POINTS)
            {
                this.newMessage = Properties.TesterAlgoErrors.CALIB_POINT_ERROR;
            }
            else if (errCode == ERR_DESERIALIZE_CALIB)
            {
                this.newMessage = Properties.TesterAlgoErrors.DESERIALIZE_CALIB_ERROR;
            }
            else if (errCode == ERR_EYE_GAZE)
            {
                this.newMessage = Properties.TesterAlgoErrors.EYE_GAZE_ERROR;
            }
            else if (errCode == ERR_HEAD_MOVEMENT)
            {
                this.newMessage = Properties.TesterAlgoErrors.HEAD_MOVEMENT_ERROR;
            }
            else if (errCode == ERR_HEAD_ROTATION)
            {
                this.newMessage = Properties.TesterAlgoErrors.HEAD_ROTATION_ERROR;
            }
            else if (errCode == ERR_IMGQ_BACKLIGHT_PRESENT)
            {
                this.newMessage = Properties.TesterAlgoErrors.IMGQ_BACKLIGHT_PRESENT;
            }
            else if (errCode == ERR_IMGQ_BAD_FACE_ILLUMINATION)
            {
                this.newMessage = Properties.TesterAlgoErrors.IMGQ_BAD_FACE_ILLUMINATION;
            }
            else if (errCode == ERR_IMGQ_BAD_FACE_ZOOM)
            {
                this.newMessage = Properties.TesterAlgoErrors.IMGQ_BAD_FACE_ZOOM;
            }
            else if (errCode == ERR_IMGQ_FACE_NOT_CENTERED)
            {
                this.newMessage = Properties.TesterAlgoErrors.IMGQ_FACE_NOT_CENTERED;
            }
            else if (errCode == ERR_IMGQ_LOW_IMG_QUALITY)
            {
                this.newMessage = Properties.TesterAlgoErrors.IMGQ_LOW_IMG_QUALITY;
            }
            else if (errCode == ERR_IMGQ_NO_FACE)
            {
                this.newMessage = Properties.TesterAlgoErrors.IMGQ_NO_FACE;
            }
            else if (errCode == ERR_INIT_ETALGO)
            {
                this.newMessage = Properties.TesterAlgoErrors.INIT_ERROR;
            }
            else if (errCode == ERR_PROCESS_FRAME)
            {
                this.newMessage = Properties.TesterAlgoErrors.PROCESS_FRAME_ERROR;
            }
            else if (errCode == ERR_SERIALIZE_CALIB)
            {
                this.newMessage = Properties.TesterAlgoErrors.SERIALIZE_CALIB_ERROR;
            }
            else
            {
                // Reached for any code outside -1 and 1 to 17, including 0, negatives other than
                // -1, and values above 17.
                this.newMessage = Properties.TesterAlgoErrors.UNEXPECTED_ERROR;
            }
        }

    }
}
