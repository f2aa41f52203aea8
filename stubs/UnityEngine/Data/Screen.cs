// Stand-in for UnityEngine's Screen and Cursor (engine stand-in: a fixed 1920x1080 screen, no real cursor).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
