// Stand-in for UnityEngine.Networking's texture download (UnityWebRequest, UnityWebRequestTexture, DownloadHandlerTexture):
// the request runs on System.Net.Http; the texture gets the size from the image header (pixels are not decoded).
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal volatile byte[] m_Data;
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public static Texture2D GetContent(UnityWebRequest www)
        {
            byte[] data = www.m_Handler?.m_Data;
            if (data == null || !ImageSize(data, out int width, out int height)) return null;
            return new Texture2D(width, height, TextureFormat.RGBA32, false);
        }

        // PNG (IHDR) or JPEG (SOFn) dimensions.
        internal static bool ImageSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
            {
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return width > 0 && height > 0;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF)
                {
                    i++;
                    continue;
                }
                byte marker = d[i + 1];
                int length = (d[i + 2] << 8) | d[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = (d[i + 5] << 8) | d[i + 6];
                    width = (d[i + 7] << 8) | d[i + 8];
                    return width > 0 && height > 0;
                }
                i += 2 + length;
            }
            return false;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        readonly string m_Url;
        internal readonly DownloadHandler m_Handler;
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        volatile int m_Result;

        internal UnityWebRequest(string url, DownloadHandler handler)
        {
            m_Url = url;
            m_Handler = handler;
        }

        public int redirectLimit { get; set; } = 32;
        public Result result => (Result)m_Result;

        /// <summary>
        /// Sending the same request twice starts a second download here. Unity throws on a second
        /// SendWebRequest.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            int redirects = redirectLimit;
            Task.Run(async () =>
            {
                Result outcome;
                try
                {
                    using var handler = new HttpClientHandler { AllowAutoRedirect = redirects > 0 };
                    if (redirects > 0) handler.MaxAutomaticRedirections = redirects;
                    using var client = new HttpClient(handler);
                    using HttpResponseMessage response = await client.GetAsync(m_Url, m_Cancel.Token).ConfigureAwait(false);
                    byte[] body = await response.Content.ReadAsByteArrayAsync(m_Cancel.Token).ConfigureAwait(false);
                    m_Handler.m_Data = body;
                    if (!response.IsSuccessStatusCode) outcome = Result.ProtocolError;
                    else if (m_Handler is DownloadHandlerTexture && !DownloadHandlerTexture.ImageSize(body, out _, out _)) outcome = Result.DataProcessingError;
                    else outcome = Result.Success;
                }
                catch (Exception)
                {
                    outcome = Result.ConnectionError;
                }
                m_Result = (int)outcome;
                operation.isDone = true;
            });
            return operation;
        }

        public void Abort() => m_Cancel.Cancel();

        public void Dispose()
        {
            m_Cancel.Cancel();
            m_Cancel.Dispose();
        }
    }

    public static class UnityWebRequestTexture
    {
        /// <summary>
        /// nonReadable is ignored here. In Unity it makes the downloaded texture's pixels
        /// unreadable from script.
        /// </summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, new DownloadHandlerTexture());
    }
}
