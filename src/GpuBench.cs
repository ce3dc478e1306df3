/*
 * Renders a three-vertex shader draw with Direct3D 11 at one or more resolutions. It times each
 * draw on the GPU with timestamp queries and each loop pass with wall-clock intervals. Run builds
 * the device, the shaders and one 16-byte constant buffer shared by every frame, then for each
 * resolution creates a render target and loops frames. A window gets its frames through
 * GpuPresenter's swap chain; with no window, a CPU-readable staging copy feeds ReadImage for
 * previews. GpuQa drives Run in QA mode, saves frames and window captures, and checks that the
 * rendered pixels vary and change.
 */
using System.Numerics; using System.IO; using System.Diagnostics; using System.Threading; using System.Drawing; using SharpGen.Runtime; using Vortice.Direct3D; using Vortice.Direct3D11; using Vortice.D3DCompiler; using Vortice.DXGI;
namespace RenreTra;
public static class GpuBench {
  public static List<GpuResult> Run(CancellationToken ct, IProgress<string> progress, bool qa=false, Action<GpuFrame>? preview=null, bool demo=false, bool fullDemoQa=false, nint window=default, DemoSettings? flight=null) {
    // fullDemoQa needs both qa and demo; it clears qaMode so the demo runs for its full duration
    // instead of the fixed five QA frames.
    if (fullDemoQa) { if (!qa || !demo) throw new ArgumentException("Full-duration QA is only valid for an unranked QA demo"); }
    bool qaMode = qa && !fullDemoQa;
    // Flight settings are only accepted for demos, so benchmark runs keep the Showcase defaults.
    if (flight is not null && !demo) throw new ArgumentException("Custom flight settings must never alter benchmark conditions");
    flight ??= DemoSettings.Showcase;
    string shaderName = demo && flight.Explore ? "HeliosExplore.hlsl" : "Orbit4.hlsl";
    bool hardware = true;
    Result result = D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, DeviceCreationFlags.None, new[] { FeatureLevel.Level_11_0 }, out var deviceBase, out _, out var contextBase);
    // If hardware device creation fails, the code falls back to the WARP driver and marks the run
    // as not hardware.
    if (result.Failure) { hardware = false; D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Warp, DeviceCreationFlags.None, new[] { FeatureLevel.Level_11_0 }, out deviceBase, out _, out contextBase).CheckError(); }
    using var device = deviceBase!; using var context = contextBase!;
    using var dxgiDevice = device.QueryInterface<IDXGIDevice>(); using var adapter = dxgiDevice.GetAdapter(); using var adapter1 = adapter.QueryInterface<IDXGIAdapter1>();
    // Even a hardware driver counts as software when the adapter reports the Software flag or has
    // the excluded vendor ID.
    var adapterDescription = adapter1.Description1; hardware = hardware && (adapterDescription.Flags & AdapterFlags.Software) == 0 && adapterDescription.VendorId != 0x1414;
    if (!hardware && !qa) throw new InvalidOperationException("No supported hardware GPU is available. Software rendering is limited to internal API QA.");
    using var vs = device.CreateVertexShader(Compiler.CompileFromFile(Path.Combine(AppContext.BaseDirectory, shaderName), "VSMain", "vs_5_0").Span, null);
    using var ps = device.CreatePixelShader(Compiler.CompileFromFile(Path.Combine(AppContext.BaseDirectory, shaderName), "PSMain", "ps_5_0").Span, null);
    // 16 bytes hold exactly one Vector4, the only constant data the shaders receive.
    using var constants = device.CreateBuffer(16, BindFlags.ConstantBuffer, ResourceUsage.Default, CpuAccessFlags.None);
    context.VSSetShader(vs); context.PSSetShader(ps); context.PSSetConstantBuffer(0, constants); context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
    using var earth = demo && flight.Explore ? new EarthTexture(device, context) : null;
    using var presenter = window != nint.Zero ? new GpuPresenter(device, window, 1280, 720) : null;
    var results = new List<GpuResult>();
    // Demo renders only the flight size; QA renders 1280×720, plus 1920×1080 when a window exists;
    // the benchmark renders four sizes.
    var modes = demo ? [(flight.Width, flight.Height)] : qa ? window != nint.Zero ? new[] { (1280, 720), (1920, 1080) } : new[] { (1280, 720) }
      : new[] { (1280, 720), (1920, 1080), (2560, 1440), (3840, 2160) };
    foreach (var mode in modes) {
      var rtDesc = new Texture2DDescription(Format.R8G8B8A8_UNorm,(uint)mode.Item1,(uint)mode.Item2,1,1,BindFlags.RenderTarget);
      progress.Report($"{(demo ? "HELIOS · VISUAL STUDY / NO SCORE" : "Orbit 4 · HELIOS")} · {mode.Item1} × {mode.Item2} · {(hardware ? "hardware" : "software renderer — not ranked")}");
      using var rt = device.CreateTexture2D(rtDesc);
      using var rtv = device.CreateRenderTargetView(rt);
      // A staging texture exists only without a presenter, so previews carry no image when
      // rendering to a window.
      using var stage = presenter is null ? device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm,(uint)mode.Item1,(uint)mode.Item2,1,1,BindFlags.None,ResourceUsage.Staging,CpuAccessFlags.Read)) : null;
      context.OMSetRenderTargets(rtv); context.RSSetViewport(0,0,mode.Item1,mode.Item2,0,1); presenter?.Resize((uint)mode.Item1,(uint)mode.Item2);
      // warmup bounds the loop only in qaMode; otherwise it is only passed through to GpuFrame.
      var times=new List<double>(); var presentations=new List<double>(); int warmup=qa ? 5 : 122; var show=Stopwatch.StartNew(); double lastPreview=-1; long lastFrameTime=Stopwatch.GetTimestamp();
      // qaMode renders exactly warmup frames. A demo runs until flight.Seconds elapse unless it is
      // Continuous, and the benchmark runs for 24 seconds.
      for(long i=0;qaMode?i<warmup:(demo?(flight.Continuous||show.Elapsed.TotalSeconds<flight.Seconds):show.Elapsed.TotalSeconds<24);i++) {
        ct.ThrowIfCancellationRequested();
        // QA uses five fixed scene times indexed by frame, matching warmup=5. The benchmark
        // advances at 2.5× wall time, so 10 s elapsed gives time 25. Explore demos wrap every 3600
        // s.
        float time=qaMode?(flight.Explore?new[]{4f,45,90,135,179}:new[]{4f,16,30,44,55})[(int)i]:(float)((demo&&flight.Explore?show.Elapsed.TotalSeconds%3600:show.Elapsed.TotalSeconds)*(demo?1:2.5));
        // The third component is negated for enhanced Explore demos, so the shader receives -width
        // in that case.
        Vector4 frameConstants=new(time,(float)mode.Item1/mode.Item2,demo&&flight.Explore&&flight.Enhanced?-mode.Item1:mode.Item1,mode.Item2);context.UpdateSubresource(ref frameConstants,constants);
        using var q0=device.CreateQuery(new QueryDescription(QueryType.TimestampDisjoint)); using var q1=device.CreateQuery(new QueryDescription(QueryType.Timestamp)); using var q2=device.CreateQuery(new QueryDescription(QueryType.Timestamp));
        // The disjoint query brackets two timestamps placed around the single draw. Flush submits
        // the work so the queries can complete.
        context.Begin(q0);context.End(q1);context.Draw(3,0);context.End(q2);context.End(q0);context.Flush();
        // The poll sleeps 1 ms per pass, stays cancellable, and gives up after 15 s.
        var wait=Stopwatch.StartNew();while(!context.IsDataAvailable(q0)) { ct.ThrowIfCancellationRequested(); if(wait.Elapsed.TotalSeconds>15) throw new TimeoutException("Graphics query timed out");Thread.Sleep(1);}var disjoint=context.GetData<QueryDataTimestampDisjoint>(q0);
        if(disjoint.Disjoint||disjoint.Frequency==0)throw new InvalidOperationException("GPU timer changed; rerun with stable power settings.");var t0=context.GetData<ulong>(q1);var t1=context.GetData<ulong>(q2);if(t1<=t0)throw new InvalidOperationException("Invalid GPU timestamps");
        // Ticks become milliseconds. For example, 50,000 ticks at 10 MHz give 5 ms. Frames 0 and 1
        // are discarded as warm-up, and the time is stored in seconds.
        double ms=(t1-t0)*1000.0/disjoint.Frequency;if(i>=2)times.Add(ms/1000.0);
        presenter?.Present(context,rt);
        // Each presentation sample is the wall time between consecutive loop passes, so it
        // includes CPU waiting and Present.
        var now=Stopwatch.GetTimestamp();if(i>=2)presentations.Add(Stopwatch.GetElapsedTime(lastFrameTime,now).TotalSeconds);lastFrameTime=now;
        // Demos keep a rolling window: the oldest samples are dropped while there are more than
        // 600 or they sum to more than 3 s, but at least two always remain.
        if(demo) while(times.Count>2&&(times.Count>600||presentations.Sum()>3)){times.RemoveAt(0);presentations.RemoveAt(0);}
        // QA previews every frame; other modes throttle previews to one every 0.2 s.
        if(preview!=null && (qa || show.Elapsed.TotalSeconds-lastPreview>=.2)) {
          Bitmap? image = null;
          // The render target is copied to staging and mapped for reading. Unmap runs even if
          // conversion throws.
          if (stage is not null) { context.CopyResource(stage,rt);var map=context.Map(stage,0,MapMode.Read);try{image=ReadImage(map,mode.Item1,mode.Item2,demo);}finally{context.Unmap(stage,0);} }
          // The frame number is i+1, so QA frames are numbered 1 to 5.
          lastPreview=show.Elapsed.TotalSeconds;preview(new GpuFrame(image,mode.Item1,mode.Item2,i+1,warmup,ms,times.Count>0?1/times.Average():1/(ms/1000.0),hardware,adapterDescription.Description,show.Elapsed.TotalSeconds,presentations.Count>0?1/presentations.Average():0));
        }
      }
      // Demos produce no score, so a demo returns an empty list.
      if (demo) continue;
      if (presentations.Count<2)throw new InvalidOperationException("Too few complete frames to measure this GPU workload");
      // The 1% low averages the slowest intervals, taking ceil(1% of the samples) and at least
      // one. 1000 samples average the 10 slowest; a QA run with 3 samples uses only the slowest.
      var average=presentations.Average();var low=presentations.OrderDescending().Take(Math.Max(1,(int)Math.Ceiling(times.Count*.01))).Average();
      // Frame rates are reciprocals of mean intervals, reported both from wall-clock presentation
      // times and from GPU-only draw times.
      results.Add(new GpuResult(mode.Item1,mode.Item2,1/average,1/low,hardware,"orbit-4",show.Elapsed.TotalSeconds,times.Count,1/times.Average(),presentations.Sum(),times.Sum()));
    }
    return results;
  }
  static unsafe Bitmap ReadImage(MappedSubresource mapped,int width,int height,bool fullSize=false){
    // Width is capped at 960 unless fullSize is set, and height is scaled to keep the aspect
    // ratio. For example, 1920×1080 becomes 960×540.
    int previewWidth = fullSize ? width : Math.Min(width,960), previewHeight = height * previewWidth / width;
    var image=new Bitmap(previewWidth,previewHeight,System.Drawing.Imaging.PixelFormat.Format32bppArgb);var data=image.LockBits(new Rectangle(0,0,previewWidth,previewHeight),System.Drawing.Imaging.ImageLockMode.WriteOnly,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    // Nearest-neighbour sampling steps source rows using RowPitch. Red and blue are swapped
    // because the source is RGBA while the Bitmap stores BGRA in memory, and alpha is forced
    // opaque.
    try{for(int y=0;y<previewHeight;y++){byte* src=(byte*)mapped.DataPointer+(y*height/previewHeight)*mapped.RowPitch;byte* dst=(byte*)data.Scan0+y*data.Stride;for(int x=0;x<previewWidth;x++){int s=x*width/previewWidth*4;dst[x*4]=src[s+2];dst[x*4+1]=src[s+1];dst[x*4+2]=src[s];dst[x*4+3]=255;}}}
    finally{image.UnlockBits(data);}return image;
  }
}
/// <summary>
/// Owns a two-buffer flip-discard swap chain on a window. It keeps a reference to back buffer 0 as
/// the copy destination.
/// </summary>
sealed class GpuPresenter:IDisposable{ readonly IDXGIFactory2 factory;readonly IDXGISwapChain1 swap;ID3D11Texture2D buffer;uint width,height;
 /// <summary>
 /// Alt+Enter is ignored, so DXGI will not toggle fullscreen on this window.
 /// </summary>
 public GpuPresenter(ID3D11Device device,nint window,uint w,uint h){factory=DXGI.CreateDXGIFactory1<IDXGIFactory2>();width=w;height=h;swap=factory.CreateSwapChainForHwnd(device,window,new SwapChainDescription1{Width=w,Height=h,Format=Format.R8G8B8A8_UNorm,BufferCount=2,BufferUsage=Usage.RenderTargetOutput,SampleDescription=SampleDescription.Default,Scaling=Scaling.Stretch,SwapEffect=SwapEffect.FlipDiscard,AlphaMode=AlphaMode.Ignore},new SwapChainFullscreenDescription{Windowed=true});factory.MakeWindowAssociation(window,WindowAssociationFlags.IgnoreAltEnter);buffer=swap.GetBuffer<ID3D11Texture2D>(0);}
 /// <summary>
 /// The size check makes repeated calls cheap. The buffer reference must be released before
 /// ResizeBuffers, then fetched again.
 /// </summary>
 public void Resize(uint w,uint h){if(w==width&&h==height)return;buffer.Dispose();swap.ResizeBuffers(2,w,h,Format.R8G8B8A8_UNorm,SwapChainFlags.None).CheckError();buffer=swap.GetBuffer<ID3D11Texture2D>(0);width=w;height=h;}
 /// <summary>
 /// CopyResource requires matching size and format, which is why Run resizes the presenter for each
 /// mode. A sync interval of 0 presents without waiting for vertical blank.
 /// </summary>
 public void Present(ID3D11DeviceContext context,ID3D11Texture2D texture){context.CopyResource(buffer,texture);swap.Present(0,PresentFlags.None).CheckError();}
 public void Dispose(){buffer.Dispose();swap.Dispose();factory.Dispose();}
}
/// <summary>
/// The control paints nothing and is opaque, so no background erase draws over swap-chain output.
/// </summary>
sealed class GpuSurface:Control{public GpuSurface(){Dock=DockStyle.Fill;SetStyle(ControlStyles.Opaque|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint,true);}protected override void OnPaintBackground(PaintEventArgs e){}protected override void OnPaint(PaintEventArgs e){}}
static class GpuQa {
  public static void Run() {
    ApplicationConfiguration.Initialize();
    using var stop = new CancellationTokenSource();
    using var form = new GpuView(() => stop.Cancel(), () => "Native API QA. No fabricated sensor values.");
    form.Shown += async (_,_) => {
      try {
        // QA runs without a window, so it uses one 1280×720 mode of five frames with a staging
        // image each frame. Each callback is marshalled to the UI thread to save the frame and
        // capture the window.
        var results = await Task.Run(() => GpuBench.Run(stop.Token,new Progress<string>(),true,frame=>
          form.Invoke(()=>{frame.Image.Save("gpu-render-" + frame.Frame + ".png");form.Present(frame);form.Update();form.AssertHudLayout();using var image=new Bitmap(form.Width,form.Height);Compat.DrawToBitmap(form, image,new Rectangle(Point.Empty,form.Size));image.Save("gpu-window.png");}))); 
        // The window is shrunk to check that the HUD layout also fits at a small size.
        form.Size = new Size(640,480); form.Update(); form.AssertHudLayout();
        using (var image=new Bitmap(form.Width,form.Height)) { Compat.DrawToBitmap(form, image,new Rectangle(Point.Empty,form.Size)); image.Save("gpu-window-small.png"); }
        // On a 15-pixel grid, frame 1 must show at least 32 distinct colours and differ from frame
        // 4 in at least one pixel.
        using (var first=new Bitmap("gpu-render-1.png")) using(var last=new Bitmap("gpu-render-4.png")){var colors=new HashSet<int>();bool moved=false;for(int y=0;y<first.Height;y+=15)for(int x=0;x<first.Width;x+=15){colors.Add(first.GetPixel(x,y).ToArgb());if(first.GetPixel(x,y)!=last.GetPixel(x,y))moved=true;}if(colors.Count<32||!moved)throw new Exception("GPU render is flat or animation did not change actual pixels");}
        using (var image=new Bitmap(form.Width,form.Height)) { Compat.DrawToBitmap(form, image,new Rectangle(Point.Empty,form.Size)); image.Save("gpu-completed.png"); }
        form.Complete();
        // Complete must leave the form disposed and hidden without triggering the cancel callback.
        if(!form.IsDisposed || form.Visible) throw new Exception("Completed graphics view did not close automatically");
        if(stop.IsCancellationRequested) throw new Exception("Automatic completion incorrectly cancelled the benchmark");
        File.WriteAllText("gpu-qa.json", System.Text.Json.JsonSerializer.Serialize(results));
      } catch(Exception e){File.WriteAllText("gpu-qa-error.txt",e.ToString());Environment.ExitCode=1;}
      finally { form.Close(); }
    };
    Application.Run(form);
  }
}
