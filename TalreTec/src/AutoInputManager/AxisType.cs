using System.Linq.Expressions;

namespace TalreTec.AutoInputManager
{
    /// <summary>
    /// Describes what type of input will drive the axis
    /// </summary>
    public enum AxisType
    {
        /// <summary>
        /// Axis is driven by keys (1.0f will be returned if the specified keys are pressed)
        /// </summary>
        KeyOrMouseButton = 0,

        /// <summary>
        /// Axis is driven by mouse movements (delta x and y)
        /// </summary>
        MouseMovement = 1,

        /// <summary>
        /// Axis is driven by a connected joystick axis
        /// </summary>
        JoystickAxis = 2,
    }
}
