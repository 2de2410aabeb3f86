/*
 * Runs a command-line self-test of the publishing client. It parses fixed JSON samples for
 * program, album and write responses, checks that an error response throws the server's message,
 * and hashes a temporary file to verify its upload name in a multipart header. It then searches
 * two loaded texts for expected literal snippets. Each check sets one boolean, and all of them are
 * printed as name=value lines. The method returns 0 only when every flag is true and 20 otherwise;
 * ContainsByteSequence is a separate byte-search helper.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security;
using System.Text.Json.Nodes;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Win32;
using System.Buffers;
using System.IO.Compression;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RenlaBex
{
    public static partial class CliRunner
    {
        private static int RunVBusPublishingSelfTest()
        {
            // The sample includes a login_ip field, and the tags array is given in a fixed order
            // so the joined result can be checked exactly.
            VBusProgramDetail programDetail = VBusClient.ParseProgramDetail(
                "{\"code\":1,\"data\":{\"program\":{\"program_id\":\"7554\",\"uid\":\"10544\",\"program_name\":\"测试节目\",\"content\":\"测试介绍\",\"third_party_url\":\"https://example.com/test.mp3\",\"file_path\":\"https://vbus.cc/program/get-source/7554\",\"login_ip\":\"192.0.2.4\",\"tags\":[{\"tag_name\":\"话题一\"},{\"tag_name\":\"话题二\"}],\"albums\":[{\"album_id\":\"799\",\"album_name\":\"测试专辑\"}]}}}");
            // Tags must come back comma-joined in array order ("话题一,话题二"). Reflection also
            // confirms the detail type exposes no property named CreatedIp, LoginIp or Email, so
            // the sample's login_ip cannot surface.
            bool programParsed = programDetail.ProgramId == "7554"
                && programDetail.Uid == "10544"
                && programDetail.Name == "测试节目"
                && programDetail.Content == "测试介绍"
                && programDetail.AlbumId == "799"
                && programDetail.AlbumName == "测试专辑"
                && programDetail.Tags == "话题一,话题二"
                && programDetail.ThirdPartyUrl == "https://example.com/test.mp3"
                && !typeof(VBusProgramDetail).GetProperties().Any(property => property.Name is "CreatedIp" or "LoginIp" or "Email");
            VBusAlbumDetail albumDetail = VBusClient.ParseAlbumDetail(
                "{\"code\":1,\"data\":{\"album\":{\"album_id\":\"799\",\"uid\":\"10544\",\"album_name\":\"测试专辑\",\"album_description\":\"测试说明\",\"program_count\":\"26\",\"login_ip\":\"192.0.2.5\"}}}");
            // ProgramCount is compared as the number 26, so the JSON string "26" must be converted
            // rather than kept as text; the same reflection check applies to the album type.
            bool albumParsed = albumDetail.AlbumId == "799"
                && albumDetail.Uid == "10544"
                && albumDetail.Name == "测试专辑"
                && albumDetail.Description == "测试说明"
                && albumDetail.ProgramCount == 26
                && !typeof(VBusAlbumDetail).GetProperties().Any(property => property.Name is "CreatedIp" or "LoginIp" or "Email");
            VBusWriteResult writeResult = VBusClient.ParseWriteResponse(
                "{\"code\":1,\"data\":{\"program_id\":\"9001\",\"message\":\"操作成功\"}}",
                "成功");
            // Message must equal data.message ("操作成功") rather than the second argument "成功", and
            // ItemId must be taken from data.program_id.
            bool writeParsed = writeResult.Message == "操作成功" && writeResult.ItemId == "9001";
            // Stays false unless exactly an InvalidOperationException with the server's text is
            // thrown. Any other exception type is not caught here and leaves the method, while no
            // exception leaves the flag false.
            bool writeErrorRejected = false;
            try
            {
                VBusClient.ParseWriteResponse("{\"code\":0,\"data\":\"没有操作权限\"}", "成功");
            }
            catch (InvalidOperationException ex)
            {
                writeErrorRejected = ex.Message == "没有操作权限";
            }
            // Only substrings are checked, so base address and extra query parameters are free to
            // change.
            bool detailUrls = VBusClient.ProgramItemUrl("7554").Contains("program/item?program_id=7554", StringComparison.Ordinal)
                && VBusClient.AlbumItemUrl("799").Contains("album/item?album_id=799", StringComparison.Ordinal);
            // A GUID in "N" format (32 hex digits, no dashes) keeps parallel runs from colliding
            // on the same temp file.
            string uploadPath = Path.Combine(Path.GetTempPath(), "HaoZhuiVBusUploadSelfTest_" + Guid.NewGuid().ToString("N") + ".mp3");
            bool uploadValidated = false;
            bool utf8FileNamePreserved = false;
            bool progressValueComplete = false;
            try
            {
                byte[] uploadBytes = Encoding.UTF8.GetBytes("vbus-upload-self-test");
                File.WriteAllBytes(uploadPath, uploadBytes);
                // The expected value is the 40-character lowercase hex SHA-1 of the bytes just
                // written, so the client's hash must use the same casing.
                string expectedFileHash = Convert.ToHexString(SHA1.HashData(uploadBytes)).ToLowerInvariant();
                // The async hash is blocked on with GetAwaiter().GetResult(), so a failure
                // surfaces as its own exception type in the catch below rather than being wrapped.
                string measuredFileHash = VBusClient.ComputeProgramFileSha1Async(uploadPath, default(CancellationToken)).GetAwaiter().GetResult();
                // The extension checks pair accepted audio types with one rejected type, and the
                // file length is compared against the fixed limit 102400000.
                uploadValidated = measuredFileHash == expectedFileHash
                    && VBusClient.IsSupportedProgramUploadExtension(".mp3")
                    && VBusClient.IsSupportedProgramUploadExtension(".flac")
                    && !VBusClient.IsSupportedProgramUploadExtension(".exe")
                    && new FileInfo(uploadPath).Length < 102400000L;
                // For a name like "中文歌曲.现场版.MP3" the expected result is "haozhui-<hash>.mp3". The
                // original name is discarded and the extension is lowercased.
                string utf8FileName = VBusClient.ProgramUploadWireFileName("中文歌曲.现场版.MP3", measuredFileHash);
                using ByteArrayContent probe = new ByteArrayContent([0x01]);
                using MultipartFormDataContent multipart = new MultipartFormDataContent();
                // Adding the content to the multipart body is what sets its Content-Disposition
                // header, so the header is read only after this call.
                multipart.Add(probe, "upload_file", utf8FileName);
                string contentDisposition = probe.Headers.ContentDisposition?.ToString() ?? "";
                // Requires an ASCII-only name that appears verbatim in the header, with no RFC
                // 2047 "=?utf-8?" encoded word and no trace of the original Chinese name.
                utf8FileNamePreserved = utf8FileName == "haozhui-" + measuredFileHash + ".mp3"
                    && utf8FileName.All(character => character <= '\u007f')
                    && contentDisposition.Contains(utf8FileName, StringComparison.Ordinal)
                    && !contentDisposition.Contains("=?utf-8?", StringComparison.OrdinalIgnoreCase)
                    && !contentDisposition.Contains("中文歌曲", StringComparison.Ordinal);
                // Constructor order is stage, percent, bytes sent, total; 420 of 1000 bytes
                // matches the 42 percent passed in.
                VBusUploadProgress progress = new VBusUploadProgress(VBusUploadStage.Uploading, 42, 420, 1000);
                progressValueComplete = progress.Stage == VBusUploadStage.Uploading
                    && progress.Percent == 42
                    && progress.BytesSent == 420
                    && progress.TotalBytes == 1000
                    && Enum.GetValues<VBusUploadStage>().SequenceEqual([
                        VBusUploadStage.Validating,
                        VBusUploadStage.Uploading,
                        VBusUploadStage.Completed]);
            }
            catch
            {
                // Only this flag is reset. The other two keep their initial false unless they were
                // already assigned before the exception.
                uploadValidated = false;
            }
            finally
            {
                // Delete failures are swallowed so that cleanup can never change the test outcome.
                try
                {
                    File.Delete(uploadPath);
                }
                catch
                {
                }
            }

            // Both texts are searched for exact literal snippets below, so reformatting a matched
            // line fails the check even when behaviour is unchanged.
            string source = LoadVBusPublishingSource();
            string mainSource = LoadWinFormsMainFormSource();
            // Covers every create, update and delete endpoint name, the confirm and token fields,
            // streaming SHA-1 hashing, the upload field name, and pooled-buffer progress
            // streaming.
            bool requestPolicy = source.Contains("\"program/create\"", StringComparison.Ordinal)
                && source.Contains("\"program/update\"", StringComparison.Ordinal)
                && source.Contains("\"program/delete\"", StringComparison.Ordinal)
                && source.Contains("\"album/create\"", StringComparison.Ordinal)
                && source.Contains("\"album/update\"", StringComparison.Ordinal)
                && source.Contains("\"album/delete\"", StringComparison.Ordinal)
                && source.Contains("[\"confirm\"] = \"1\"", StringComparison.Ordinal)
                && source.Contains("SHA1.HashDataAsync(hashStream, cancellationToken)", StringComparison.Ordinal)
                && source.Contains("multipart.Add(fileContent, \"upload_file\", uploadWireFileName);", StringComparison.Ordinal)
                && source.Contains("fields[\"file_hash\"] = fileHash;", StringComparison.Ordinal)
                && source.Contains("ProgramUploadWireFileName(file.Name, fileHash)", StringComparison.Ordinal)
                && source.Contains("new VBusProgressStreamContent", StringComparison.Ordinal)
                && source.Contains("ArrayPool<byte>.Shared.Rent", StringComparison.Ordinal)
                && source.Contains("target.WriteAsync", StringComparison.Ordinal)
                && source.Contains("VBusUploadStage.Completed", StringComparison.Ordinal)
                && source.Contains("[\"token\"] = session.Token", StringComparison.Ordinal);
            // Looks for the existence re-check, the write-failure exception type, special handling
            // of HTTP 404, and the user-facing message shown when the program still exists.
            bool deleteCompatibility = source.Contains("ProgramStillExistsAsync", StringComparison.Ordinal)
                && source.Contains("VBusWriteHttpException", StringComparison.Ordinal)
                && source.Contains("ex.StatusCode == HttpStatusCode.NotFound", StringComparison.Ordinal)
                && source.Contains("节目仍然存在。请在声音巴士网站登录后删除。", StringComparison.Ordinal)
                && source.Contains("_http).ConfigureAwait(false);", StringComparison.Ordinal);
            // Checks the menu and button captions, the detail lookups with the owner comparison,
            // the irreversible-action warning, the editor dialogs, and the progress wiring.
            bool ui = mainSource.Contains("Text = \"发布节目\"", StringComparison.Ordinal)
                && mainSource.Contains("Text = \"新建专辑\"", StringComparison.Ordinal)
                && mainSource.Contains("new ToolStripMenuItem(\"编辑节目\")", StringComparison.Ordinal)
                && mainSource.Contains("new ToolStripMenuItem(\"删除节目\")", StringComparison.Ordinal)
                && mainSource.Contains("new ToolStripMenuItem(\"编辑专辑\")", StringComparison.Ordinal)
                && mainSource.Contains("new ToolStripMenuItem(\"删除专辑\")", StringComparison.Ordinal)
                && mainSource.Contains("GetProgramDetailAsync(session, song.Id)", StringComparison.Ordinal)
                && mainSource.Contains("GetAlbumDetailAsync(session, song.Id)", StringComparison.Ordinal)
                && mainSource.Contains("detail.Uid.Equals(session.Uid, StringComparison.Ordinal)", StringComparison.Ordinal)
                && mainSource.Contains("此操作不能恢复", StringComparison.Ordinal)
                && mainSource.Contains("ShowVBusProgramEditorDialogAsync", StringComparison.Ordinal)
                && mainSource.Contains("ShowVBusAlbumEditorDialogAsync", StringComparison.Ordinal)
                && mainSource.Contains("AccessibleName = \"本地音频上传进度\"", StringComparison.Ordinal)
                && mainSource.Contains("new Progress<VBusUploadProgress>", StringComparison.Ordinal)
                && mainSource.Contains("uploadProgress: uploadProgress", StringComparison.Ordinal)
                && mainSource.Contains("usesLocalUpload ? \"上传成功\" : result.Message", StringComparison.Ordinal)
                && mainSource.Contains("MessageBoxButtons.OK", StringComparison.Ordinal);

            // One line per flag, in a fixed order, for output to be compared against.
            Console.WriteLine("vbusPublishingProgramDetail=" + programParsed);
            Console.WriteLine("vbusPublishingAlbumDetail=" + albumParsed);
            Console.WriteLine("vbusPublishingWriteParse=" + writeParsed);
            Console.WriteLine("vbusPublishingWriteError=" + writeErrorRejected);
            Console.WriteLine("vbusPublishingDetailUrl=" + detailUrls);
            Console.WriteLine("vbusPublishingUploadFile=" + uploadValidated);
            Console.WriteLine("vbusPublishingChineseFileName=" + utf8FileNamePreserved);
            Console.WriteLine("vbusPublishingUploadProgress=" + progressValueComplete);
            Console.WriteLine("vbusPublishingRequestPolicy=" + requestPolicy);
            Console.WriteLine("vbusPublishingDeleteCompatibility=" + deleteCompatibility);
            Console.WriteLine("vbusPublishingUi=" + ui);
            // The conditional operator binds looser than &&, so the whole conjunction is evaluated
            // before choosing 0 or 20.
            return programParsed && albumParsed && writeParsed && writeErrorRejected && detailUrls
                && uploadValidated && utf8FileNamePreserved && progressValueComplete
                && requestPolicy && deleteCompatibility && ui ? 0 : 20;
        }

        /// <summary>
        /// Naive contiguous search that returns true when value occurs anywhere in data. An empty
        /// value, or a value longer than data, returns false.
        /// </summary>
        private static bool ContainsByteSequence(byte[] data, byte[] value)
        {
            if (value.Length == 0 || data.Length < value.Length)
            {
                return false;
            }
            // The bound data.Length - value.Length keeps start + index in range; with data {1,2,3}
            // and value {2,3}, starts 0 and 1 are tried and start 1 matches.
            for (int start = 0; start <= data.Length - value.Length; start++)
            {
                bool matched = true;
                for (int index = 0; index < value.Length; index++)
                {
                    if (data[start + index] != value[index])
                    {
                        matched = false;
                        // The first mismatch ends this start position early, so each position
                        // costs at most value.Length comparisons.
                        break;
                    }
                }
                if (matched)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
