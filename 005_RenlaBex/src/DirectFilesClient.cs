/*
 * Sends list, upload and delete requests to a file service and returns the parsed JSON reply.
 * RequestAsync validates the action, asks the injected token provider for a token, and builds the
 * HTTP request. Uploads stream through UploadContent, which reports the running byte count. Each
 * call creates and disposes its own HttpClient. Responses are capped in size and must both succeed
 * over HTTP and carry a true "ok" flag.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaBex
{
    internal sealed class DirectFilesClient
    {
        internal const string Endpoint="https://www.files-host.example/haozhui_files";
        internal const long Quota=1073741824L;
        /// <summary>
        /// Called with the action and id, it returns the token sent under the "Files" authorization
        /// scheme.
        /// </summary>
        private readonly Func<string,string,CancellationToken,Task<string>> tokenProvider;
        /// <summary>
        /// When null, each request builds its own handler that follows no redirects and sends no
        /// cookies.
        /// </summary>
        private readonly Func<HttpMessageHandler> handlerProvider;

        public DirectFilesClient(Func<string,string,CancellationToken,Task<string>> permit,
            Func<HttpMessageHandler> handlerFactory=null)
        {
            tokenProvider=permit;
            handlerProvider=handlerFactory;
        }

        /// <summary>
        /// The \A and \z anchors make the whole string match, so a trailing newline or extra path
        /// is rejected. Null returns false.
        /// </summary>
        internal static bool ValidLink(string link)
        {
            return link!=null&&Regex.IsMatch(link,
                @"\Ahttps://www\.files-host\.example/haozhui_files/d/[a-f0-9]{64}\z");
        }

        internal async Task<JsonElement> RequestAsync(string action, string id,
            CancellationToken ct, Stream stream=null, string name=null,
            Action<long> progress=null)
        {
            // The && binds tighter than ||, so the id must be 32 lowercase hex characters only for
            // "delete". A "list" call passes with any id.
            if(action!="list"&&action!="upload"&&action!="delete"
                    ||action=="delete"&&!Regex.IsMatch(id,@"\A[a-f0-9]{32}\z"))
                throw new IOException("文件操作无效。");
            string token=await tokenProvider(action,id,ct);
            HttpMessageHandler handler=handlerProvider?.Invoke()
                ?? new HttpClientHandler { AllowAutoRedirect=false,UseCookies=false };
            // An infinite client timeout leaves the linked token below as the only time limit.
            using(HttpClient client=new HttpClient(handler) { Timeout=Timeout.InfiniteTimeSpan })
            using(HttpRequestMessage request=new HttpRequestMessage(action=="list"
                    ? HttpMethod.Get : HttpMethod.Post,BusinessEndpoint.Route("RENLABEX_FILES_URL",Endpoint+"/api/"+action+
                    (action=="delete" ? "/"+id : ""))))
            {
                request.Headers.Authorization=new AuthenticationHeaderValue("Files",token);
                if(action=="upload")
                {
                    // The quota is 2^30 bytes, and a null stream is rejected with the same error.
                    if(stream==null||stream.Length>Quota)
                        throw new IOException("文件超过1GB空间。");
                    // Escaping keeps non-ASCII file names valid inside an HTTP header.
                    request.Headers.Add("X-File-Name",Uri.EscapeDataString(name??"文件"));
                    request.Content=new UploadContent(stream,progress,ct);
                    request.Content.Headers.ContentType=
                        new MediaTypeHeaderValue("application/octet-stream");
                }
                using(CancellationTokenSource source=
                        CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Uploads get two hours and the other actions 30 seconds. The caller's token
                    // can still cancel sooner.
                    source.CancelAfter(action=="upload"
                        ? TimeSpan.FromHours(2) : TimeSpan.FromSeconds(30));
                    // Reading headers first lets the body be consumed in chunks under the size
                    // cap.
                    using(HttpResponseMessage response=await client.SendAsync(
                            request,HttpCompletionOption.ResponseHeadersRead,source.Token))
                    {
                        using(Stream body=await response.Content.ReadAsStreamAsync(source.Token))
                        using(MemoryStream output=new MemoryStream())
                        {
                            byte[] bytes=new byte[16384];
                            int read;
                            while((read=await body.ReadAsync(bytes,source.Token))>0)
                            {
                                // The limit is 8 MiB (8,388,608 bytes). It is checked before
                                // writing, so the buffer never exceeds it.
                                if(output.Length+read>8L*1024*1024)
                                    throw new IOException("直链响应过大。");
                                output.Write(bytes,0,read);
                            }
                            using(JsonDocument document=JsonDocument.Parse(output.ToArray()))
                            {
                            JsonElement root=document.RootElement;
                            // The reply must have a success status and an "ok" property that is
                            // literally true. A reply of "ok": 1 fails.
                            if(!response.IsSuccessStatusCode||!root.TryGetProperty("ok",out JsonElement ok)
                                    ||ok.ValueKind!=JsonValueKind.True)
                            {
                                throw new IOException(root.TryGetProperty("message",out JsonElement m)
                                    ? m.GetString() : "直链服务不可用，请重试。");
                            }
                            // Clone keeps the element usable after the JsonDocument is disposed at
                            // the end of this block.
                            return root.Clone();
                        }
                    }
                }
            }
            }
        }

        private sealed class UploadContent:HttpContent
        {
            private readonly Stream inputData;
            private readonly Action<long> progressData;
            private readonly CancellationToken cancellationData;

            public UploadContent(Stream input,Action<long> progress,CancellationToken cancellation)
            {
                inputData=input;
                progressData=progress;
                cancellationData=cancellation;
            }

            /// <summary>
            /// Reporting the stream length lets the request carry a known content length.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length=inputData.Length;
                return true;
            }

            protected override async Task SerializeToStreamAsync(Stream output,TransportContext context)
            {
                byte[] bytes=new byte[65536];
                long sent=0;
                int read;
                // The progress callback gets the cumulative count after each write, e.g. 65536,
                // then 131072.
                while((read=await inputData.ReadAsync(bytes,cancellationData))>0)
                {
                    await output.WriteAsync(bytes.AsMemory(0,read),cancellationData);
                    sent+=read;
                    progressData?.Invoke(sent);
                }
            }
        }
    }
}
