/*
 * Serializable data for scenes. A CameraCue holds a list of CameraPoint entries and timeline cues,
 * and an AudioTrack holds a source and playback settings. Each object gets a fresh id from Id.New
 * when created.
 */
using System;
using System.Collections.Generic;

namespace VariantWeaver.Core
{
    [Serializable]
    public sealed class CameraPoint
    {
        public string id = Id.New();
        public string label = "";
        public Vec position;
        public Vec rotation;
        /// <summary>
        /// A new point defaults to 3 seconds of travel, 1 second of hold, a Smooth transition and a
        /// field of view of 60.
        /// </summary>
        public float travelSeconds = 3f;
        public float holdSeconds = 1f;
        public string transition = "Smooth";
        public float fov = 60f;
    }

    [Serializable]
    public sealed class CameraCue
    {
        public string id = Id.New();
        public string name = "New camera shot";
        public bool timeline;
        public List<CameraPoint> points = new List<CameraPoint>();
        public float seconds = 5f;
        public float holdSeconds = 1f;
        public bool stopAudioAtEnd = true;
        public List<SceneTimelineCue> cues = new List<SceneTimelineCue>();
    }

    [Serializable]
    public sealed class AudioTrack
    {
        public string id = Id.New();
        public string name = "New audio track";
        public string url = "";
        public string mediaId = "";
        public string mediaHash = "";
        public string mediaExtension = "";
        public int mediaBytes;
        /// <summary>
        /// A new track starts at half volume, 180 seconds long, with 2-second fades in and out, no
        /// looping and priority 0.
        /// </summary>
        public float volume = .5f;
        public float seconds = 180f;
        public float fadeInSeconds = 2f;
        public float fadeOutSeconds = 2f;
        public bool loop;
        public int priority;
    }
}
