// Stand-in for the Unity engine: web requests (namespace UnityEngine.Networking) as far as the mod
// loads audio files through them. Only file:// URLs are served: the file is read when the request is
// sent, and the coroutine that yields the request goes on in the next frame.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>An engine operation; yield it from a coroutine to go on in the next frame.</summary>
    public class AsyncOperation : YieldInstruction
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        private readonly string url;
        internal AudioClip _audioClip;

        internal UnityWebRequest(string url) => this.url = url;

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        /// <summary>Reads the file behind a file:// URL; a missing file or another scheme ends in
        /// ConnectionError with the reason in error.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            const string scheme = "file://";
            string path = url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? url.Substring(scheme.Length) : null;
            if (path == null || !File.Exists(path))
            {
                result = Result.ConnectionError;
                error = path == null ? "Only file:// URLs can be read here: " + url : "Cannot read file: " + path;
            }
            else
            {
                // Read as a constant 128 kbit/s MP3: 16000 bytes make one second.
                long bytes = new FileInfo(path).Length;
                _audioClip = AudioClip.FromDownload(Path.GetFileName(path), bytes / 16000f);
                result = Result.Success;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>A request whose download handler turns the file into an AudioClip.</summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>The clip a finished request downloaded (named after its file, not yet loaded);
        /// null when the request failed.</summary>
        public static AudioClip GetContent(UnityWebRequest www) => www._audioClip;
    }
}
