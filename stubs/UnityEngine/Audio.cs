// Stand-in for Unity's audio (UnityEngine) and file loading through UnityWebRequest
// (UnityEngine.Networking), written from the project's calls. Ogg Vorbis is read with NVorbis; what would be heard is
// written to the console.
using System;
using System.Globalization;
using System.IO;
using NVorbis;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN, ACC, AIFF, IT, MOD, MPEG, OGGVORBIS, S3M, WAV, XM, XMA, VAG, AUDIOQUEUE }

    public sealed class AudioClip : Object
    {
        internal AudioClip() { name = ""; }
        /// <summary>Seconds.</summary>
        public float length { get; internal set; }
        /// <summary>Sample frames per channel.</summary>
        public int samples { get; internal set; }
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        float _volume = 1f, _spatialBlend;

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>Writes what would be heard as one console line.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] heard {0} volume {1:0.00} at {2}", clip.name, volume * volumeScale, transform.position));
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public UnityWebRequest(string url) { this.url = url; }
        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Reads the file:// URL at once; the returned operation is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Only the URL's local file path is read, synchronously, so the returned operation is
            // already done, and a missing file gives ConnectionError; Unity's request runs
            // asynchronously and also fetches network URLs.
            string path = new Uri(url).LocalPath;
            byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : null;
            if (data == null)
            {
                error = "Cannot connect to destination host: " + path + " not found";
                result = Result.ConnectionError;
            }
            else
            {
                error = downloadHandler?.Receive(data);
                result = error == null ? Result.Success : Result.DataProcessingError;
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>
        /// Dispose does nothing here; Unity's releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; isDone = true; }
        public UnityWebRequest webRequest { get; }
    }

    public class DownloadHandler
    {
        /// <summary>Takes the downloaded bytes; returns why they could not be processed, or null.</summary>
        internal virtual string Receive(byte[] data) => null;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        /// <summary>
        /// Both arguments are ignored and Receive always decodes the bytes as Ogg Vorbis; Unity's
        /// handler decodes according to the given AudioType.
        /// </summary>
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { }
        public AudioClip audioClip { get; private set; }

        internal override string Receive(byte[] data)
        {
            try
            {
                using var reader = new VorbisReader(new MemoryStream(data), true);
                if (reader.Channels <= 0 || reader.SampleRate <= 0) return "Error decoding audio: no Vorbis stream";
                audioClip = new AudioClip
                {
                    channels = reader.Channels,
                    frequency = reader.SampleRate,
                    samples = (int)reader.TotalSamples,
                    length = (float)reader.TotalTime.TotalSeconds,
                };
                return null;
            }
            catch (Exception e) { return "Error decoding audio: " + e.Message; }
        }

        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
