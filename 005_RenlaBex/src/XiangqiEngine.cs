/*
 * Answers a move request for Xiangqi by running a bundled engine executable. Each request,
 * "serial:level:moves", is parsed and the engine files are checked against a SHA-256 manifest
 * before the process starts. The code then talks to the engine over UCI text lines and hands the
 * collected candidate moves to XiangqiOscillator.Choose. A lock guards the cancellation source of
 * the request in flight, so Cancel and Dispose stop it by killing the process through a token
 * registration. Level 0–4 indexes three parallel tables: time limit, depth and number of lines.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace RenlaBex;
internal sealed class XiangqiEngine:IDisposable{
 /// <summary>
 /// Level 2, for example, means depth 6, 1000 ms and 2 lines. UseDirectory throws while a request
 /// is in flight. Parse needs a serial of at least 1, a level from 0 to 4, and a moves string of at
 /// most 15000 characters that is empty or a space-separated list of a–i/0–9 coordinate pairs. For
 /// example, "7:2:h2e2 h9g7" gives (7, 2, "h2e2 h9g7").
 /// </summary>
 private readonly object gate=new();private string directory=Path.Combine(AppContext.BaseDirectory,"Assets");private CancellationTokenSource? current;private bool closed;internal string? DiagnosticDirectoryOverride{get;set;}internal static readonly int[] Milliseconds=[200,500,1000,2500,5000];internal static readonly int[] Depths=[1,3,6,12,0];internal static readonly int[] Variations=[8,4,2,1,1];internal void UseDirectory(string path){lock(gate){if(current!=null)throw new InvalidOperationException("Engine already used");directory=Path.GetFullPath(path);}}internal static(long serial,int level,string moves)Parse(string request){var p=request.Split(':',3);if(p.Length!=3||!long.TryParse(p[0],out var s)||s<1||!int.TryParse(p[1],out var l)||l<0||l>4||p[2].Length>15000||!Regex.IsMatch(p[2],"^(?:[a-i][0-9][a-i][0-9](?: [a-i][0-9][a-i][0-9])*)?$"))throw new IOException("象棋引擎请求无效");return(s,l,p[2]);}
 /// <summary>
 /// Publishes this request's linked token as current under the lock, so Cancel and Dispose can
 /// reach it. After Dispose, a call throws ObjectDisposedException.
 /// </summary>
 internal async Task<string>ThinkAsync(string request){using var timeout=new CancellationTokenSource();CancellationTokenSource completion;lock(gate){if(closed)throw new ObjectDisposedException(nameof(XiangqiEngine));current=completion=CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);}var token=completion.Token;
  // Verification runs before the process starts. The engine gets a random 24-hex-character
  // argument, and both output streams are decoded as UTF-8 without a BOM.
  try{var(_,level,moves)=Parse(request);await Task.Run(()=>Verify(directory,token),token).ConfigureAwait(false);token.ThrowIfCancellationRequested();var process=Process.Start(new ProcessStartInfo(Path.Combine(directory,"pikafish.exe"),$"pikafish-private-{Convert.ToHexString(RandomNumberGenerator.GetBytes(12))}"){WorkingDirectory=directory,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true,StandardOutputEncoding=new UTF8Encoding(false),StandardErrorEncoding=new UTF8Encoding(false)})??throw new IOException("皮卡鱼进程启动失败");
   using(process){var bytes=0;
    // Kills the whole process tree and ignores races with a process that has already exited.
    void Kill(){try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(Win32Exception){}}
    async Task SendLine(string line){await process.StandardInput.WriteLineAsync(line.AsMemory(),token);await process.StandardInput.FlushAsync(token);}
    // A null line means the engine closed its output. bytes counts characters across all lines and
    // throws past 2,000,000.
    async Task<string>ReadLine(){var line=await process.StandardOutput.ReadLineAsync(token)??throw new IOException("皮卡鱼进程提前结束");if((bytes+=line.Length)>2000000)throw new IOException("皮卡鱼输出异常");if(line.Contains("CRITICAL ERROR",StringComparison.Ordinal))throw new IOException("皮卡鱼拒绝当前棋局");return line;}
    // Characters from index 14 onward are the value after the "pririria-rule " prefix.
    async Task<string>Rule(){await SendLine("pririria-rule");string response;do response=await ReadLine();while(!response.StartsWith("pririria-rule ",StringComparison.Ordinal));var value=response[14..];if(value is not ("none"or"draw"or"red"or"black"))throw new IOException("无效棋规响应");return value;}
    // Cancelling kills the process, which ends any pending read. Stderr is drained at the same
    // time, up to 1,000,000 characters.
    using var registration=token.Register(Kill);var diagnostic=Drain(process.StandardError,token);
    // Waits for the "id " line and then for "uciok", compares the id line exactly, sets the
    // position and asks for the rule. A "red" or "black" result returns at once without a search.
    // Info lines keep, for each multipv index, the deepest first move. Once every index is
    // present, all entries must share the same positive depth or the result is rejected. For
    // example, {1:(5,…),2:(4,…)} throws; otherwise "stop" is sent. On bestmove, the lines sorted
    // by index, or the bestmove alone, go to Choose. The finally block kills the process, waits
    // for it to exit and awaits the drain.
    try{using(process.StandardInput){await SendLine("uci");string version;do version=await ReadLine();while(!version.StartsWith("id ",StringComparison.Ordinal));string ready;do ready=await ReadLine();while(!ready.StartsWith("uciok",StringComparison.Ordinal));if(version.Trim()!="id name Pikafish 0.16.5 by ?")throw new IOException("引擎版本不匹配");await SendLine("position startpos"+(moves.Length==0?"":" moves "+moves));var rule=await Rule();if(rule=="red"||rule=="black")return rule;await SendLine("go depth "+Depths[level]+" movetime "+Milliseconds[level]);var multipv=Variations[level];var moveTimes=new Dictionary<int,(int depth,string move)>();while(true){var line=await ReadLine();if(line.StartsWith("info ",StringComparison.Ordinal)){var matches=Regex.Matches(line," multipv (\\d+) depth (\\d+) .* pv ([a-i][0-9][a-i][0-9])");foreach(Match m in matches){var current=(int.Parse(m.Groups[2].Value),m.Groups[3].Value);if(!moveTimes.TryGetValue(int.Parse(m.Groups[1].Value),out var best)||current.Item1>best.depth)moveTimes[int.Parse(m.Groups[1].Value)]=current;if(moveTimes.Count==multipv){var lowest=moveTimes.Values.Min(v=>v.depth);var selected=moveTimes.Where(v=>v.Value.depth==lowest&&v.Value.depth>0).OrderBy(v=>v.Key).Select(v=>v.Value.move).ToArray();if(selected.Length!=multipv)throw new IOException("引擎多线路结果无效");await SendLine("stop");break;}}continue;}if(line.StartsWith("bestmove ",StringComparison.Ordinal)){var parts=line.Split(' ');if(!Regex.IsMatch(parts[1],"^[a-i][0-9][a-i][0-9]$")||(parts.Length==4&&parts[2]!="ponder"))throw new IOException("无效候选走法");var variations=moveTimes.Count==0?new[]{parts[1]}:moveTimes.OrderBy(v=>v.Key).Select(v=>v.Value.move).ToArray();return XiangqiOscillator.Choose(variations,level,Depths[level],Milliseconds[level],moves);}}}} finally {Kill();await process.WaitForExitAsync();await diagnostic;}}}
  catch(InvalidOperationException x)when(x.Message!="象棋未加载"){if(x.Message.Contains("hidden",StringComparison.Ordinal))throw new IOException("象棋振荡器源未保护版权");throw new IOException("象棋引擎被拒绝");}catch(Exception x){if(x is IOException)throw;throw new IOException("象棋引擎失败");} finally {lock(gate)if(ReferenceEquals(current,completion)){current=null;completion.Dispose();}}}
 /// <summary>
 /// Drain throws past 1,000,000 characters. The manifest must hold exactly two "hash name" lines,
 /// one each for the executable and the network file, with 64 lowercase hex digits. Blank lines are
 /// skipped, and hashes are compared ignoring case. Cancel and Dispose both cancel the current
 /// source, and Dispose also blocks new requests.
 /// </summary>
 private static async Task Drain(StreamReader reader,CancellationToken token){var length=0;var buffer=new char[4096];int read;while((read=await reader.ReadAsync(buffer.AsMemory(),token))!=0){length+=read;if(length>1000000)throw new IOException("引擎诊断输出过多");}}internal static void Verify(string directory,CancellationToken token){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var record in File.ReadAllLines(Path.Combine(directory,"xiangqi-engine.sha256"))){if(string.IsNullOrWhiteSpace(record))continue;var parts=record.Split(' ',StringSplitOptions.RemoveEmptyEntries);if(parts.Length!=2||(parts[1]!="pikafish.exe"&&parts[1]!="pikafish.nnue")||!names.Add(parts[1])||!Regex.IsMatch(parts[0],"^[a-f0-9]{64}$"))throw new IOException("引擎清单无效");token.ThrowIfCancellationRequested();using var stream=File.OpenRead(Path.Combine(directory,parts[1]));if(!Convert.ToHexString(SHA256.HashData(stream)).Equals(parts[0],StringComparison.OrdinalIgnoreCase))throw new IOException("引擎文件校验失败");}if(names.Count!=2)throw new IOException("引擎清单缺项");}internal void Cancel(){lock(gate)current?.Cancel();}public void Dispose(){lock(gate){closed=true;current?.Cancel();}}
}
