// Stand-in for the input system's InputAction (only the callback context that src's handlers take; no action maps are bound).
namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            public TValue ReadValue<TValue>() where TValue : struct => default;
        }
    }
}
