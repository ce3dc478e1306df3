/*
 * Collects processor, graphics adapter and memory details through WMI queries, then times an
 * integer kernel on one worker and on every logical processor. It also times repeated memory
 * copies and counts pattern errors, and runs a sustained CPU load in five-second chunks that
 * records sensor readings. Run executes these steps in order on a pool thread and reports progress
 * text before each step. SelfTest checks the engine's results and its cancellation. ExploreQa
 * drives the flight demo windows and writes a pass or error file.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Diagnostics;using System.Management; using System.Runtime.CompilerServices;using System.Threading;using System.Threading.Tasks;using System.Windows.Forms;
namespace RenreTra{public record GpuResult(int width,int height,double fps,double p1_fps,bool hardware,string scene="orbit-1",double? duration_seconds=null,int? sample_count=null,double? gpu_render_fps=null,double? measured_frame_seconds=null,double? gpu_frame_seconds=null);
/// <summary>
/// memory_errors adds the mismatches from the fixed-pattern readback and from the final copy check.
/// </summary>
public class Measurements{public double single_ops{get;set;} public double multi_ops{get;set;} public double memory_mbps{get;set;} public int memory_errors{get;set;} public int memory_tested_mb{get;set;} public double cpu_seconds{get;set;} public List<ThermalSample> thermal_samples{get;set;}=new(); public List<GpuResult> gpu_results{get;set;}=new();}
/// <summary>
/// When total memory cannot be parsed, ram_mb keeps 256, so the memory test size becomes 16 MB.
/// </summary>
public class RunResult{public string suite{get;set;}="renretra-1"; public string title{get;set;}="My RenreTra run"; public string category{get;set;}="desktop"; public string cpu{get;set;}="Unknown processor"; public string gpu{get;set;}="Not available"; public int threads{get;set;}=Environment.ProcessorCount; public int ram_mb{get;set;}=256; public bool is_virtual{get;set;} public Measurements measurements{get;set;}=new(); public RunConfiguration? configuration{get;set;} public List<MemoryCheckReport> diagnostics{get;set;}=new();}
/// <summary>
/// sink receives each worker's final kernel state, so the computed value is stored and not
/// discarded.
/// </summary>
public static class Engine{static long sink;
 /// <summary>
 /// Non-empty values from all returned rows are joined with " / ", so two adapters give "A / B".
 /// Any query failure yields an empty string.
 /// </summary>
 public static string Wmi(string table,string property){try{using var s=new ManagementObjectSearcher("SELECT "+property+" FROM "+table);return string.Join(" / ",s.Get().Cast<ManagementObject>().Select(x=>x[property]?.ToString() ?? "").Where(x=>x.Length>0));}catch{return "";}}
 /// <summary>
 /// Bytes become MB by integer division, so 17179869184 gives 16384. A multi-row or empty result
 /// fails to parse and leaves the default. Any model text that contains one of the listed words, in
 /// any case, marks the run virtual.
 /// </summary>
 public static RunResult Hardware(){var r=new RunResult();r.cpu=Wmi("Win32_Processor","Name");r.gpu=Wmi("Win32_VideoController","Name");if(ulong.TryParse(Wmi("Win32_ComputerSystem","TotalPhysicalMemory"),out var b))r.ram_mb=(int)(b/1048576);var model=Wmi("Win32_ComputerSystem","Model");r.is_virtual=new[]{"virtual","vmware","qemu","kvm"}.Any(x=>model.Contains(x,StringComparison.OrdinalIgnoreCase));return r;}
 /// <summary>
 /// The attributes keep the loop from being inlined or optimised away. When n is 0, x comes back
 /// unchanged.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining|MethodImplOptions.NoOptimization)] public static ulong Kernel(int n,ulong x){for(int i=0;i<n;i++){x^=x>>12;x^=x<<25;x^=x>>27;x*=2685821657736338717UL;}return x;}
 /// <summary>
 /// Each worker runs 20000 warm-up rounds, then waits on the start event so that all workers begin
 /// timing together. Each worker adds rounds in batches of 16384 to its own slot. The rate is total
 /// rounds divided by wall time from the start signal until every worker finishes. For example,
 /// 200M rounds over 6.0 s gives about 33.3M per second. WaitAll polls every 500 ms to run
 /// safetyCheck. If safetyCheck throws or cancellation is requested, the workers are cancelled and
 /// awaited before the exception is rethrown.
 /// </summary>
 public static double Cpu(int workers,double seconds,CancellationToken ct,Action safetyCheck=null){using var cts=CancellationTokenSource.CreateLinkedTokenSource(ct);ct=cts.Token;var counts=new long[workers];using var start=new ManualResetEventSlim();var tasks=Enumerable.Range(0,workers).Select(i=>Task.Factory.StartNew(() =>{var x=88172645463325252UL+(ulong)i;Kernel(20000,x);start.Wait(ct);var watch=Stopwatch.StartNew();while(watch.Elapsed.TotalSeconds<seconds){ct.ThrowIfCancellationRequested();x=Kernel(16384,x);counts[i]+=16384;}Interlocked.Exchange(ref sink,(long)x);},ct,TaskCreationOptions.LongRunning,TaskScheduler.Default)).ToArray();var sw=Stopwatch.StartNew();start.Set();try{while(!Task.WaitAll(tasks,500,ct))safetyCheck?.Invoke();}catch{cts.Cancel();try{Task.WaitAll(tasks);}catch{}throw;}return counts.Sum()/sw.Elapsed.TotalSeconds;}
 /// <summary>
 /// Each of the four fill patterns is read back byte by byte. Cancellation is checked once per MiB,
 /// where the low 20 bits of i are zero.
 /// </summary>
 public static (double,int) Memory(int mb,CancellationToken ct){var source=new byte[mb*1048576];var copy=new byte[source.Length];int errors=0;foreach(byte p in new byte[]{0,255,85,170}){ct.ThrowIfCancellationRequested();Array.Fill(source,p);for(int i=0;i<source.Length;i++){if((i&1048575)==0)ct.ThrowIfCancellationRequested();if(source[i]!=p)errors++;}}
  // The byte pattern wraps, so index 1 gives 48. The rate uses decimal MB: 40 copies of 256 MiB in
  // 3 s give about 3579 MB/s. The final check counts corrupted bytes in the copy.
  for(int i=0;i<source.Length;i++)source[i]=(byte)(i*31+17);Buffer.BlockCopy(source,0,copy,0,source.Length);var sw=Stopwatch.StartNew();long moved=0;while(sw.Elapsed.TotalSeconds<3){ct.ThrowIfCancellationRequested();Buffer.BlockCopy(source,0,copy,0,source.Length);moved+=source.Length;}double mbps=moved/sw.Elapsed.TotalSeconds/1e6;for(int i=0;i<copy.Length;i++)if(copy[i]!=(byte)(i*31+17))errors++;GC.KeepAlive(copy);return (mbps,errors);}
 /// <summary>
 /// The memory test uses one sixteenth of RAM, clamped to between 16 and 256 MB. With 16384 MB of
 /// RAM this gives 256 MB, and with 2048 MB it gives 128 MB.
 /// </summary>
 public static async Task<RunResult> Run(int sustainedSeconds,IProgress<string> progress,CancellationToken ct){return await Task.Run(() =>{var r=Hardware();progress.Report("Warming up the CPU…");Cpu(1,1,ct);progress.Report("Measuring single-thread throughput…");r.measurements.single_ops=Cpu(1,6,ct);progress.Report($"Measuring {r.threads} logical processors…");r.measurements.multi_ops=Cpu(r.threads,6,ct);r.measurements.cpu_seconds=6;progress.Report("Checking memory patterns and copy throughput…");int mb=Math.Clamp(r.ram_mb/16,16,256);(double memory_mbps,int errors)=Memory(mb,ct);r.measurements.memory_mbps=memory_mbps;r.measurements.memory_errors=errors;r.measurements.memory_tested_mb=mb;
 // Chunks start at 0, 5, 10 and so on, so 12 requested seconds run three chunks, or 15 s. The
 // check inside a chunk stops the load as soon as a 500 ms sample reaches 95. The check after a
 // chunk covers the reading that gets recorded at the chunk's end time.
 using var telemetry=new Telemetry();for(int done=0;done<sustainedSeconds;done+=5){progress.Report($"Sustained CPU run · {done} / {sustainedSeconds} seconds. Reading available sensors.");double cpuRate=Cpu(r.threads,5,ct,()=>{var sample=telemetry.Sample();if(sample.Item1>=95)throw new InvalidOperationException("CPU temperature reached the 95°C stop threshold.");});var sensors=telemetry.Sample();r.measurements.thermal_samples.Add(new ThermalSample(done+5,cpuRate,sensors.Item1,sensors.Item2));if(sensors.Item1>=95)throw new InvalidOperationException("CPU temperature reached the 95°C stop threshold. Let the system cool before retrying.");}
 return r;},ct);}
 /// <summary>
 /// The marker file is written only after the kernel, memory, throughput and pre-cancelled-token
 /// checks all pass.
 /// </summary>
 public static void SelfTest(){if(Kernel(0,123)!=123)throw new Exception("Kernel identity");if(Kernel(100,123)!=3850569807715152815)throw new Exception("Kernel determinism");using var cts=new CancellationTokenSource();var m=Memory(16,cts.Token);if(m.Item1<=0||m.Item2!=0)throw new Exception("Memory validation");if(Cpu(1,.2,cts.Token)<=0)throw new Exception("CPU throughput");cts.Cancel();try{Cpu(1,1,cts.Token);throw new Exception("Cancellation not observed");}catch(OperationCanceledException){}File.WriteAllText("self-test-passed.txt","RenreTra engine native self-test passed "+DateTime.UtcNow.ToString("O"));}}
/// <summary>
/// The work runs in Shown, so the owner form already exists. The long flight must last at least 180
/// s, present at least two frames and produce no bitmap images. Two continuous runs then stop after
/// the third frame, the first by RequestStop and the second by closing the GpuView. Each must end
/// Cancelled with the owner still visible.
/// </summary>
internal static class ExploreQa{public static void Run(){ApplicationConfiguration.Initialize();using var owner=new Form{Text="RenreTra Earth flight regression",Size=new System.Drawing.Size(780,560)};owner.Shown+=async(_,_)=>{try{using(var preview=new DemoOptions()){preview.Show(owner);preview.Update();using var artwork=new System.Drawing.Bitmap(preview.Width,preview.Height);Compat.DrawToBitmap(preview, artwork,new System.Drawing.Rectangle(System.Drawing.Point.Empty,preview.Size));artwork.Save("earth-flight-options.png");preview.Close();}var enhanced=new DemoSettings(true,180,true,1280,720);if(await Demo.ShowAsync(owner,true,null,null,false,enhanced)!=DemoOutcome.Completed||!owner.Visible)throw new Exception("Earth flight visual review failed");Exception? error=null;int frames=0;var sw=System.Diagnostics.Stopwatch.StartNew();if(await Demo.ShowAsync(owner,false,(ct,present,window)=>GpuBench.Run(ct,new Progress<string>(),true,f=>{if(f.Image!=null)throw new Exception("Long flight used bitmap readback");frames++;present(f);},demo:true,fullDemoQa:true,window,enhanced),ex=>error=ex,true,enhanced)!=DemoOutcome.Completed||sw.Elapsed.TotalSeconds<180||frames<2||!owner.Visible)throw new Exception("Real three-minute Earth flight failed: "+error);foreach(bool closeWindow in new[]{false,true}){var standard=new DemoSettings(true,0,false,1280,720);int visible=0;var render=Demo.ShowAsync(owner,false,(ct,present,window)=>GpuBench.Run(ct,new Progress<string>(),true,f=>{visible++;present(f);if(visible==3)owner.BeginInvoke(new Action(() =>{foreach(var gpu in Application.OpenForms.OfType<GpuView>().ToArray()){if(closeWindow)gpu.Close();else gpu.RequestStop();}}));},demo:true,fullDemoQa:true,window,standard),ex=>error=ex,true,standard);if(await render!=DemoOutcome.Cancelled||visible<3||!owner.Visible)throw new Exception("Continuous flight did not settle Stop/window close: "+error);}
// Any failure writes the exception to the error file and sets exit code 1. Closing the owner in
// finally ends Application.Run.
File.WriteAllText("earth-flight-qa-passed.txt","Enhanced five-view Earth artwork, actual180-second direct flight, standard-detail continuous Stop and window close retained the owner. No benchmark results generated. WARP permitted for QA; not physical GPU/monitor performance evidence.");}catch(Exception ex){File.WriteAllText("earth-flight-qa-error.txt",ex.ToString());Environment.ExitCode=1;}finally{owner.Close();}};Application.Run(owner);}}
}
