// Stand-in for the engine's input system (UnityEngine.InputSystem): the host presses a key for the
// next frame.
namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl f8Key { get; } = new KeyControl();
    }

    public class KeyControl
    {
        private int pressedFrame = -1;

        public bool wasPressedThisFrame { get { return pressedFrame == Time.frameCount; } }

        /// <summary>Holds the key down during the next frame.</summary>
        public void Press() { pressedFrame = Time.frameCount + 1; }
    }
}
