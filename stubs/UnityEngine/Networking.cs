// Stand-in for UnityEngine.Networking's audio download: a file URI is read and decoded as MPEG on a
// later frame; a missing or non-MPEG file ends in an error result.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandlerAudioClip
    {
        internal AudioClip Clip;
        public static AudioClip GetContent(UnityWebRequest www) => www?.downloadHandler?.Clip;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, DataProcessingError = 4 }

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandlerAudioClip downloadHandler { get; } = new DownloadHandlerAudioClip();
        private readonly AudioType _type;

        internal UnityWebRequest(string url, AudioType type) { this.url = url; _type = type; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Engine.AddPending(() => { Complete(); op.isDone = true; return true; });
            return op;
        }

        private void Complete()
        {
            try
            {
                // Only the URI's local file is read, and only MPEG decodes; Unity also fetches
                // remote URIs and decodes other audio types.
                string path = new Uri(url).LocalPath;
                if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; return; }
                AudioClip clip = _type == AudioType.MPEG ? AudioClip.FromMp3(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(path)) : null;
                if (clip == null) { result = Result.DataProcessingError; error = "Error decoding audio"; return; }
                clip.LoadAudioData();
                downloadHandler.Clip = clip;
                result = Result.Success;
            }
            catch (Exception ex) { result = Result.ConnectionError; error = ex.Message; }
        }

        /// <summary>
        /// Dispose does nothing in this stub; Unity's releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }
}
