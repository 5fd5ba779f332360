// Stand-in for Unity's video player, written from this project's calls. It is not Unity: no video is decoded;
// a clip is a fixed stand-in length that plays out over frames.
using KspStandIn;

namespace UnityEngine.Video
{
    public enum VideoSource { Url }
    public enum VideoRenderMode { RenderTexture }
    public enum VideoAudioOutputMode { Direct }

    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        /// <summary>Every clip plays for this long.</summary>
        public const double ClipSeconds = 3.0;

        private bool preparing, prepared, playing, playWhenPrepared;

        public bool playOnAwake = true;
        public VideoSource source;
        public string url;
        public VideoRenderMode renderMode;
        public RenderTexture targetTexture;
        public VideoAudioOutputMode audioOutputMode;
        public bool isLooping;
        public bool waitForFirstFrame;
        public double time;

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;

        public bool isPrepared { get { return prepared; } }

        /// <summary>The clip becomes prepared on the next frame.</summary>
        public void Prepare()
        {
            if (!prepared) preparing = true;
        }

        public void Play()
        {
            if (playing) return;
            if (!prepared) { Prepare(); playWhenPrepared = true; return; }
            playing = true;
            Output.Line("[video] playing " + url);
        }

        public void Stop()
        {
            if (playing) Output.Line("[video] stopped");
            playing = playWhenPrepared = false;
            time = 0;
        }

        private void Update()
        {
            if (playing)
            {
                time += Time.deltaTime;
                if (time >= ClipSeconds)
                {
                    playing = false;
                    Output.Line("[video] finished");
                    loopPointReached?.Invoke(this);
                }
            }
            if (preparing)
            {
                preparing = false;
                prepared = true;
                Output.Line("[video] prepared " + url);
                prepareCompleted?.Invoke(this);
                if (playWhenPrepared) { playWhenPrepared = false; Play(); }
            }
        }
    }
}
