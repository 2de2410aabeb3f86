/*
 * Exception for an unsuccessful installer download that keeps only the HTTP status code.
 */
using System.Net.Http.Headers;
using System.Runtime;

namespace RenlaBex;

/// <summary>下载安装包返回非成功HTTP状态；只携带状态码，不扩散服务器正文或响应头。</summary>
public sealed class DownloadHttpException(int statusCode) :
    Exception($"下载安装包失败，HTTP {statusCode}")
{
    public int StatusCode => statusCode;
}
