// Stand-in for UnityEngine.Time and the coroutine waits: the host sets the clock every frame; a wait
// is over once its clock has moved on by its seconds.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float timeSinceLevelLoad { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }
    }

    public class YieldInstruction : Il2CppSystem.Object
    {
        internal virtual bool Done => true;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        private readonly float _until;
        public WaitForSeconds(float seconds) => _until = Time.time + seconds;
        internal override bool Done => Time.time >= _until;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartup + time;
        internal override bool Done => Time.realtimeSinceStartup >= _until;
    }
}
