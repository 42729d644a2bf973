/*
 * Gives each failure the algorithm library can report a fixed integer, with NO_ERROR set apart at
 * -1 and the rest numbered 1 to 17.
 */
namespace BelriBex.Connections
{
    /// <summary>
    /// Error codes of the algorithm library, as TesterAlgoException maps them to messages.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// No member has the value 0, so an unset or default ErrorCode matches no name here.
        /// </summary>
        NO_ERROR = -1,
        AUTHENTICATE_ERROR = 1,
        INIT_ERROR = 2,
        IMGQ_NO_FACE = 3,
        IMGQ_BAD_FACE_ZOOM = 4,
        IMGQ_FACE_NOT_CENTERED = 5,
        IMGQ_BAD_FACE_ILLUMINATION = 6,
        IMGQ_BACKLIGHT_PRESENT = 7,
        IMGQ_LOW_IMG_QUALITY = 8,
        PROCESS_FRAME_ERROR = 9,
        CALIB_POINT_ERROR = 10,
        CALIB_ERROR = 11,
        EYE_GAZE_ERROR = 12,
        SERIALIZE_CALIB_ERROR = 13,
        DESERIALIZE_CALIB_ERROR = 14,
        HEAD_MOVEMENT_ERROR = 15,
        HEAD_ROTATION_ERROR = 16,
        CALIB_ACCURACY_ERROR = 17
    }
}
