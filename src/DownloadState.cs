using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// Holds one request with its response, stream, text and a 1024-byte buffer.
/// </summary>
public sealed class DownloadState
{
    public StringBuilder ResponseText;
    public byte[] ResponseBuffer;
    public HttpWebRequest Request;
    public HttpWebResponse Response;
    public Stream ResponseStream;

    public DownloadState()
    {
        ResponseBuffer = new byte[1024];
        ResponseText = new StringBuilder(string.Empty);
        Request = null;
        ResponseStream = null;
    }
}
