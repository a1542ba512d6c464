/*
 * Shows and decodes SPI captures stored as a time-ordered list of transition samples. Each sample
 * gives the SCLK, MOSI, MISO and CS levels, which hold from its microsecond time until the next
 * sample. Samples come from a built-in demo, a CSV file, or framed text lines streamed to a
 * loopback TCP listener, where each frame's packed raw words are unpacked and appended. Every
 * change to the samples goes through Refresh: Decode rebuilds the byte and packet marks and the
 * grid rows, then Draw rebuilds the canvas from those marks. Draw also stores the time-to-pixel
 * mapping that the mouse handlers use to drag the two cursors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace SpiLogicAnalyzer;
public partial class MainWindow : Window
{
 /// <summary>
 /// Every sample source keeps samples in strictly increasing time order. byteMarks and packetMarks
 /// are rebuilt by each Decode and read by Draw.
 /// </summary>
 static readonly CultureInfo CI=CultureInfo.InvariantCulture; readonly List<Sample> samples=new(); readonly List<ByteMark> byteMarks=new(); readonly List<PacketMark> packetMarks=new();
 double scale=1; record Sample(double Us,int Sclk,int Mosi,int Miso,int Cs); record Decoded(int Transaction,string Time,string Mosi,string Miso,int Bits);
 /// <summary>
 /// focusedPacket indexes packetMarks, and -1 means the whole capture is shown. Cursor times are
 /// raw microseconds. draggingCursor is 0 when no cursor is held, 1 for cursor A and 2 for cursor
 /// B.
 /// </summary>
 record ByteMark(int Packet,double Start,double End,int Mosi,int Miso); record PacketMark(int Packet,double Start,double End,int Bits); int focusedPacket=-1; double? cursorA,cursorB; int draggingCursor;
 /// <summary>
 /// Set by each Draw that gets past its early return, so they follow the zoom, focus and idle
 /// compression of the latest drawing.
 /// </summary>
 Func<double,double>? timeToX; Func<double,double>? xToTime; TcpListener? listener; CancellationTokenSource? listenCancel;
 /// <summary>
 /// Live frame state, touched only on the dispatcher thread. inFrame is true only between an
 /// accepted SLA_BEGIN and its SLA_END. A negative captureOriginUs means the next live frame clears
 /// the samples and becomes time zero.
 /// </summary>
 readonly List<uint> rawWords=new(); ulong frameStartUs; int framePacket,frameWords,frameSampleHz; bool inFrame; int lastPacket; string? gapReport; double captureOriginUs=-1;
 public MainWindow(){InitializeComponent();LoadDemo();StartLiveListener();}
 /// <summary>
 /// Cursors that are unset are placed at 35% and 65% of the whole capture, so samples spanning 0 to
 /// 100 µs get cursors at 35 and 65. Cursors that already have positions keep them.
 /// </summary>
 void DisplayChanged(object sender,RoutedEventArgs e){if(CursorsCheck?.IsChecked==true&&samples.Count>=2){cursorA??=samples[0].Us+(samples[^1].Us-samples[0].Us)*.35; cursorB??=samples[0].Us+(samples[^1].Us-samples[0].Us)*.65;}Draw();}
 void ZoomSliderChanged(object sender,RoutedPropertyChangedEventArgs<double> e){if(Wave is null)return;scale=e.NewValue;Draw();}
 void AllPacketsClick(object sender,RoutedEventArgs e){focusedPacket=-1;scale=1;ZoomSlider.Value=1;Draw();}
 /// <summary>
 /// From the all-packets view, Previous jumps to the last packet and Next jumps to the first. Both
 /// clamp at the ends and do not wrap.
 /// </summary>
 void PreviousPacketClick(object sender,RoutedEventArgs e){if(packetMarks.Count==0)return;focusedPacket=focusedPacket<0?packetMarks.Count-1:Math.Max(0,focusedPacket-1);Draw();}
 void NextPacketClick(object sender,RoutedEventArgs e){if(packetMarks.Count==0)return;focusedPacket=focusedPacket<0?0:Math.Min(packetMarks.Count-1,focusedPacket+1);Draw();}
 /// <summary>
 /// Moves whichever cursor is drawn nearer the click to the click point, with a tie going to C1.
 /// Capturing the mouse keeps move and up events arriving after the pointer leaves the canvas.
 /// </summary>
 void WaveMouseDown(object sender,MouseButtonEventArgs e)
 {
 if(CursorsCheck?.IsChecked!=true||samples.Count<2||xToTime==null)return;
 var x=e.GetPosition(Wave).X;
 // If either cursor is unset, DisplayChanged places both, so the distance test below compares real
 // positions.
 if(!cursorA.HasValue||!cursorB.HasValue)DisplayChanged(sender,e);
 double a=timeToX?.Invoke(cursorA!.Value)??x,b=timeToX?.Invoke(cursorB!.Value)??x;
 draggingCursor=Math.Abs(x-a)<=Math.Abs(x-b)?1:2;
 if(draggingCursor==1)cursorA=xToTime(x);else cursorB=xToTime(x);
 Wave.CaptureMouse();Draw();
 }
 void WaveMouseMove(object sender,MouseEventArgs e){if(draggingCursor==0||xToTime==null||e.LeftButton!=MouseButtonState.Pressed)return;var t=xToTime(e.GetPosition(Wave).X);if(draggingCursor==1)cursorA=t;else cursorB=t;Draw();}
 void WaveMouseUp(object sender,MouseButtonEventArgs e){draggingCursor=0;if(Wave.IsMouseCaptured)Wave.ReleaseMouseCapture();}
 /// <summary>
 /// Accepts connections on the loopback address until closing the window cancels the token. Any
 /// other failure while starting or accepting shows a message and ends listening, and the finally
 /// block stops the listener in both cases.
 /// </summary>
 async void StartLiveListener()
 {
 int port=19026;
 try
 {
 listenCancel=new(); listener=new(IPAddress.Loopback,port); listener.Start(); Status.Text=$"SLA ready — listening automatically on port {port}";
 var local=listener; var token=listenCancel.Token;
 while(!token.IsCancellationRequested)
 {
 TcpClient client;
 // A SocketException counts as shutdown only when cancellation was requested. Otherwise it reaches
 // the outer catch and is reported.
 try{client=await local.AcceptTcpClientAsync(token);}
 catch(OperationCanceledException){break;} catch(ObjectDisposedException){break;} catch(SocketException) when(token.IsCancellationRequested){break;}
 // Each client is left to run without being awaited, so several senders can stream at once. They
 // share the same frame state, so each client hands over whole frames (see ReceiveClient).
 _=ReceiveClient(client,token);
 }
 }
 catch(Exception ex) { Status.Text="SLA listener error: "+ex.Message; MessageBox.Show($"Unable to start SLA receiver on port {port}: {ex.Message}","SLA Live Stream"); }
 finally {listener?.Stop();listener=null;}
 }
 /// <summary>
 /// Cancelling ends the accept loop and every ReceiveClient read loop, because they all share this
 /// token.
 /// </summary>
 protected override void OnClosed(EventArgs e){listenCancel?.Cancel();listener?.Stop();listenCancel?.Dispose();base.OnClosed(e);}
 async Task ReceiveClient(TcpClient client,CancellationToken token)
 {
 // Reads ASCII text lines. The using declarations dispose the reader and the client when the loop
 // ends.
 using var _=client; using var reader=new StreamReader(client.GetStream(),System.Text.Encoding.ASCII); var frame=new List<string>();
 // If the stream closes or is cancelled in the middle of a frame, the buffered lines are dropped,
 // so a partial frame never reaches HandleStreamLine. Read errors from a dropped connection end
 // this client quietly.
 try
 {
 // Lines are gathered from SLA_BEGIN through SLA_END and the whole frame is handed to the UI thread in
 // one call, awaited before the next read; other lines go one at a time. All frame state therefore stays
 // on the dispatcher thread, lines from one client are handled in the order they arrive, and frames
 // from several clients never interleave.
 while(!token.IsCancellationRequested) { var line=await reader.ReadLineAsync(token); if(line==null)break; frame.Add(line.Trim()); if(frame[0].StartsWith("SLA_BEGIN")&&!frame[^1].StartsWith("SLA_END"))continue; var lines=frame.ToArray(); frame.Clear(); await Dispatcher.InvokeAsync(()=>{foreach(var l in lines)HandleStreamLine(l);}); }
 }
 catch(OperationCanceledException){} catch(IOException){} catch(ObjectDisposedException){}
 }
 /// <summary>
 /// Runs one frame at a time: SLA_BEGIN opens it, SLA_RAW lines fill rawWords, and SLA_END checks
 /// the totals and appends the samples. Unknown keywords are ignored. Any failed check clears
 /// inFrame, so the rest of that frame is skipped.
 /// </summary>
 void HandleStreamLine(string line)
 {
 var words=line.Split(' ',StringSplitOptions.RemoveEmptyEntries);
 if(words.Length==0)return;
 switch(words[0])
 {
 case "SLA_BEGIN":
 {
 // START_US must parse as an unsigned number, or the frame is not opened. A missing PACKET, WORDS
 // or SAMPLE_HZ reads as 0. Gap test: with lastPacket 4, an incoming 5 passes quietly while 7 or 4
 // is reported; with lastPacket 0, only an incoming packet of 0 or less is reported.
 var f=Fields(words); inFrame=ulong.TryParse(f.GetValueOrDefault("START_US"),out frameStartUs); framePacket=Number(f,"PACKET"); frameWords=Number(f,"WORDS"); frameSampleHz=Number(f,"SAMPLE_HZ"); rawWords.Clear();
 // A discontinuity is only reported, here and again once the frame is decoded. The frame is still
 // decoded, and lastPacket moves to the new number once the frame completes.
 gapReport=framePacket<=lastPacket||(lastPacket>0&&framePacket!=lastPacket+1)?$"Capture packet discontinuity: previous {lastPacket}, incoming {framePacket}":null; if(gapReport!=null)Status.Text=gapReport;
 break;
 }
 case "SLA_RAW":
 // The second word is the index of this line's first word and must equal the number of words
 // already received, so lines must arrive complete and in order. After 16 words, the next line
 // must start with "SLA_RAW 16".
 if(!inFrame||words.Length<3||!int.TryParse(words[1],out int n)||n!=rawWords.Count){inFrame=false;break;}
 for(int i=2;i<words.Length;i++) if(!uint.TryParse(words[i],NumberStyles.HexNumber,CI,out uint w)){inFrame=false;break;} else rawWords.Add(w);
 break;
 case "SLA_END":
 if(!inFrame)break;
 var end=Fields(words);
 // SLA_END must repeat the frame's PACKET and WORDS, every word must have arrived, and the sample
 // rate must be positive because AppendFrame divides by it. A rejected frame leaves the samples
 // untouched.
 if(Number(end,"PACKET")!=framePacket||Number(end,"WORDS")!=frameWords||rawWords.Count!=frameWords||frameSampleHz<=0){inFrame=false;Status.Text="Incomplete SLA frame rejected";break;}
 // The gap report is written again because AppendFrame's Refresh runs Decode, which overwrites the
 // status text.
 inFrame=false; AppendFrame(); lastPacket=framePacket; if(gapReport!=null)Status.Text=gapReport; break;
 }
 }
 /// <summary>
 /// Keys are matched case-insensitively. Words with no '=', or with '=' first, are skipped, and a
 /// repeated key keeps its last value.
 /// </summary>
 static Dictionary<string,string> Fields(string[] words){var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var w in words.Skip(1)){int p=w.IndexOf('=');if(p>0)fields[w[..p]]=w[(p+1)..];}return fields;}
 static int Number(Dictionary<string,string> fields,string name,int fallback=0)=>fields.TryGetValue(name,out var v)&&int.TryParse(v,out int n)?n:fallback;
 void AppendFrame()
 {
 SetCaptureSource("PICO LIVE");
 // The first live frame after a demo, file load or clear discards the old samples, and later
 // frames are placed relative to its START_US. For example, START_US values of 1000000 and then
 // 1000500 give frames starting at 0 and 500 µs.
 if(captureOriginUs<0){samples.Clear();captureOriginUs=frameStartUs;}var start=frameStartUs-captureOriginUs;
 // A frame that overlaps the previous one is moved to 0.001 µs after the last sample, so times
 // stay strictly increasing.
 if(samples.Count>0&&start<=samples[^1].Us)start=samples[^1].Us+.001;
 // Each frame is bracketed by CS-high samples, so when CS is decoded as active low, every frame
 // becomes its own transaction. Each raw sample lasts step microseconds; at 1000000 Hz that is 1
 // µs.
 samples.Add(new(start,0,0,0,1)); double step=1e6/frameSampleHz,us=start+step;
 // Each 32-bit word holds ten 3-bit samples, read from bits 29..27 down to bits 2..0; bits 31 and
 // 30 are not read. In each group, bit 2 is SCLK, bit 1 is MISO and bit 0 is MOSI, so a value of 5
 // means SCLK 1, MISO 0, MOSI 1. Time advances for every raw sample, but a sample is stored only
 // when a level changes or when it follows the opening CS-high sample.
 foreach(var raw in rawWords) for(int shift=27;shift>=0;shift-=3,us+=step)
 { uint ch=(raw>>shift)&7; int clk=(int)ch>>2&1,mo=(int)ch&1,mi=(int)ch>>1&1; if(samples.Count==0||samples[^1].Sclk!=clk||samples[^1].Mosi!=mo||samples[^1].Miso!=mi||samples[^1].Cs!=0) samples.Add(new(us,clk,mo,mi,0)); }
 // After n words, us has reached start plus (10n+1) steps, so the closing CS-high sample comes one
 // step after the last raw sample.
 samples.Add(new(us,0,0,0,1));
 // Once there are more than 200000 samples, the oldest are removed down to 150000, so trimming
 // happens in batches rather than on every frame.
 if(samples.Count>200000) samples.RemoveRange(0,samples.Count-150000);Refresh();
 }
 void ClearClick(object s,RoutedEventArgs e)=>ClearCapture();
 void SetCaptureSource(string source){CaptureSourceText.Text=source;CaptureSourceBadge.Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(source=="DEMO"?"#6941A5":source=="PICO LIVE"?"#16865E":"#475569"));}
 /// <summary>
 /// The status is set after Refresh because Decode overwrites it. Resetting captureOriginUs makes
 /// the next live frame start again at time zero.
 /// </summary>
 void ClearCapture(){SetCaptureSource("READY");captureOriginUs=-1;lastPacket=0;samples.Clear();rawWords.Clear();focusedPacket=-1;scale=1;Refresh();Status.Text="Capture display cleared. SLA is listening for SPI data.";}
 void NewCaptureClick(object s,RoutedEventArgs e){ClearCapture();Status.Text="Ready for a new capture. Send SPI NEW CAPTURE in Serial Flux.";}
 void DemoClick(object s,RoutedEventArgs e)=>LoadDemo();
 void ExitClick(object s,RoutedEventArgs e)=>Close();
 void AboutClick(object s,RoutedEventArgs e)=>new AboutWindow{Owner=this}.ShowDialog();
 void SettingsChanged(object s,RoutedEventArgs e){if(Wave is not null)Refresh();}
 void ZoomInClick(object s,RoutedEventArgs e){scale*=1.5;Draw();}
 /// <summary>
 /// Zooming in has no upper limit; zooming out stops at 0.05.
 /// </summary>
 void ZoomOutClick(object s,RoutedEventArgs e){scale=Math.Max(.05,scale/1.5);Draw();}
 void FitClick(object s,RoutedEventArgs e){scale=1;Draw();}
 /// <summary>
 /// Builds one synthetic transaction. CS falls at 5 µs, and each bit takes 1.5 µs: the data is set,
 /// SCLK rises 0.5 µs later and falls 0.5 µs after that, most significant bit first. Decoded in
 /// mode 0, MSB first with active-low CS, it gives MOSI AA BB CC DD and MISO 11 22 33 44. The 32
 /// bits end at 53 µs, CS rises at 54 µs and the capture ends at 59 µs.
 /// </summary>
 void LoadDemo()
 {
 SetCaptureSource("DEMO"); captureOriginUs=-1; lastPacket=0; samples.Clear(); double t=0;int clk=0,cs=1,mo=0,mi=0;
 void AddSample(){samples.Add(new(t,clk,mo,mi,cs));}
 AddSample(); var txs=new[]{new byte[]{0xAA,0xBB,0xCC,0xDD}};
 var rxs=new[]{new byte[]{0x11,0x22,0x33,0x44}};
 foreach(var(tx,rx)in txs.Zip(rxs)){t+=5;cs=0;AddSample();for(int b=0;b<tx.Length;b++)for(int bit=7;bit>=0;bit--){t+=.5;mo=tx[b]>>bit&1;mi=rx[b]>>bit&1;AddSample();t+=.5;clk=1;AddSample();t+=.5;clk=0;AddSample();}t+=1;cs=1;AddSample();}
 t+=5;AddSample();scale=1;Refresh();
 }
 void OpenClick(object s,RoutedEventArgs e){var d=new OpenFileDialog{Filter="SPI capture CSV (*.csv)|*.csv|All files (*.*)|*.*"};if(!d.ShowDialog().GetValueOrDefault())return;
 try
 {
 var loaded=new List<Sample>();int ln=0;
 // Each row needs exactly five fields, a finite non-negative time greater than the previous row's,
 // and levels of 0 or 1. Times are parsed with the invariant culture, so the decimal mark is a
 // dot. The first bad row aborts the whole import and names its line.
 foreach(var l in File.ReadLines(d.FileName)){ln++;if(string.IsNullOrWhiteSpace(l)||l.StartsWith('#')||l.StartsWith("time_us",StringComparison.OrdinalIgnoreCase))continue;var p=l.Split(',');if(p.Length!=5||!double.TryParse(p[0],NumberStyles.Float,CI,out double u)||!double.IsFinite(u)||u<0||(loaded.Count>0&&u<=loaded[^1].Us)||!int.TryParse(p[1],out int clk)||!int.TryParse(p[2],out int mo)||!int.TryParse(p[3],out int mi)||!int.TryParse(p[4],out int cs)||new[]{clk,mo,mi,cs}.Any(v=>v<0||v>1))throw new InvalidDataException("Invalid CSV at line "+ln);loaded.Add(new(u,clk,mo,mi,cs));}
 if(loaded.Count<2)throw new InvalidDataException("At least two transitions are required.");
 // The current capture is replaced only after the whole file has passed, so a failed import leaves
 // it as it was.
 captureOriginUs=-1; lastPacket=0; samples.Clear();samples.AddRange(loaded);scale=1;SetCaptureSource("FILE");Refresh();}catch(Exception ex){MessageBox.Show(ex.Message,"Capture import error",MessageBoxButton.OK,MessageBoxImage.Error);}}
 /// <summary>
 /// Writes the same header and column order that OpenClick reads, with times in the invariant
 /// culture.
 /// </summary>
 void SaveClick(object s,RoutedEventArgs e){var d=new SaveFileDialog{Filter="SPI capture CSV (*.csv)|*.csv",FileName="spi_capture.csv"};if(!d.ShowDialog().GetValueOrDefault())return;try{File.WriteAllLines(d.FileName,new[]{"time_us,sclk,mosi,miso,cs"}.Concat(samples.Select(x=>$"{x.Us.ToString(CI)},{x.Sclk},{x.Mosi},{x.Miso},{x.Cs}")));}catch(Exception ex){MessageBox.Show(ex.Message,"Capture save error");}}
 /// <summary>
 /// Decode must run first because Draw reads the marks it rebuilds. A focused packet that no longer
 /// exists falls back to the full view.
 /// </summary>
 void Refresh(){Decode();if(focusedPacket>=packetMarks.Count)focusedPacket=-1;Draw();}
 /// <summary>
 /// Walks consecutive pairs of samples. transaction counts every entry into active CS, but End
 /// records only transactions that clocked at least one bit, so packet numbers can skip.
 /// </summary>
 void Decode()
 {
 var result=new List<Decoded>(); byteMarks.Clear(); packetMarks.Clear(); if(samples.Count<2){DecodedGrid.ItemsSource=result;return;}
 // Bit 1 of the mode index is the idle clock level and bit 0 is the sampling edge; no selection
 // (-1) is read as mode 0. For example, mode 2 gives idleClock 1 and edge 0, so bits are taken as
 // SCLK falls from 1 to 0.
 int mode=Math.Max(0,ModeBox?.SelectedIndex??0),idleClock=mode>>1,edge=mode&1,cs=CsHighBox?.IsChecked==true?1:0;bool lsb=LsbBox?.IsChecked==true;
 int tx=0,rx=0,bits=0,transaction=0,totalBits=0;double start=0,byteStart=0; var txBytes=new List<string>();var rxBytes=new List<string>();
 bool inTx=samples[0].Cs==cs;if(inTx){transaction=1;start=samples[0].Us;}
 for(int i=1;i<samples.Count;i++)
 {
 var p=samples[i-1];var c=samples[i];bool next=c.Cs==cs;
 if(inTx&&!next)End(c.Us);
 // Entering active CS discards any partial byte, so bits never carry over between transactions.
 if(!inTx&&next){transaction++;start=c.Us;totalBits=bits=rx=tx=0;txBytes.Clear();rxBytes.Clear();}
 // A bit is taken only when CS is active at both samples and SCLK changes. With edge 0, the change
 // must leave the idle level; with edge 1, it must return to it. The data levels come from the
 // newer sample.
 if(inTx&&next&&p.Sclk!=c.Sclk&&(p.Sclk==idleClock&&c.Sclk!=idleClock)==(edge==0))
 {
 // MSB first fills bit positions 7 down to 0, and LSB first fills 0 up to 7. For example, MOSI
 // 1,0,1,0,1,0,1,0 sent MSB first builds 0xAA.
 if(bits==0)byteStart=c.Us;int bit=lsb?bits:7-bits;tx|=c.Mosi<<bit;rx|=c.Miso<<bit;bits++;totalBits++;
 if(bits==8){txBytes.Add($"{tx:X2}");rxBytes.Add($"{rx:X2}");byteMarks.Add(new(transaction,byteStart,c.Us,tx,rx));rx=tx=bits=0;}
 }
 inTx=next;
 }
 if(inTx)End(samples[^1].Us);DecodedGrid.ItemsSource=result;
 Status.Text=$"{samples.Count:N0} transitions  |  {transaction} packets  |  {result.Count} decoded transactions  |  SPI mode {mode}";
 void End(double end)
 {
 // Leftover bits are shown with their count, at the positions they were clocked into. For example,
 // three MSB-first bits 1,0,1 appear as "0xA0 (3b)".
 if(totalBits==0)return;if(bits!=0){txBytes.Add($"0x{tx:X2} ({bits}b)");rxBytes.Add($"0x{rx:X2} ({bits}b)");}
 result.Add(new(transaction,start.ToString("F3",CI),string.Join(" ",txBytes),string.Join(" ",rxBytes),totalBits));packetMarks.Add(new PacketMark(transaction,start,end,totalBits));txBytes.Clear();rxBytes.Clear();tx=rx=bits=totalBits=0;
 }
 }
 /// <summary>
 /// Rebuilds every canvas element on each call from the samples, the marks, and the current zoom,
 /// focus and checkbox state.
 /// </summary>
 void Draw()
 {
 Wave.Children.Clear(); TimelineWave?.Children.Clear();if(TimelineWave!=null){TimelineWave.Visibility=TimelineCheck?.IsChecked==true?Visibility.Visible:Visibility.Collapsed;TimelineLabelPanel.Visibility=TimelineWave.Visibility;}if(samples.Count<2||samples[^1].Us-samples[0].Us<=0)return;
 PacketCountText.Text=$"All ({packetMarks.Count})"; double first=samples[0].Us,last=samples[^1].Us;
 // A focused packet gets 12% padding on each side, at least 0.2 µs. For example, a packet from 10
 // to 60 µs is shown from 4 to 66 µs.
 if(focusedPacket>=0&&focusedPacket<packetMarks.Count)
 {
 var p=packetMarks[focusedPacket]; double pad=Math.Max(.2,(p.End-p.Start)*.12); first=p.Start-pad; last=p.End+pad;
 }
 // axis holds segments that map raw time ranges onto drawn time, built in time order starting from
 // first.
 var axis=new List<(double RawStart,double RawEnd,double Mapped,double MappedEnd)>();double current=first,mapped=first;
 bool compress=CompressIdleCheck?.IsChecked==true&&focusedPacket<0;
 // When compressing, idle gaps are capped at 8% of the median packet duration, or of 80 µs if
 // there are no packets. For example, durations of 40, 50 and 100 µs cap gaps at 4 µs.
 var packetDurations=packetMarks.Select(p=>Math.Max(.001,p.End-p.Start)).OrderBy(d=>d).ToList();double typicalPacketUs=packetMarks.Count>0?packetDurations.ElementAt(packetMarks.Count/2):80;double maxIdleUs=Math.Max(.001,typicalPacketUs*.08);
 void Add(double end,bool idle)
 {
 if(end<=current)return;double raw=end-current;double width=compress&&idle?Math.Min(raw,maxIdleUs):raw;axis.Add((current,end,mapped,mapped+width));current=end;mapped+=width;
 }
 // Each packet in view adds an idle segment up to its start and a full-length segment for its
 // body, both clamped to the view.
 foreach(var p in packetMarks.OrderBy(p=>p.Start)){if(p.End<=first||p.Start>=last)continue;Add(Math.Min(last,Math.Max(first,p.Start)),true);Add(Math.Min(last,p.End),false);}
 Add(last,true);
 // DrawnTime maps raw time to drawn time, and RawTime is its inverse, used to turn mouse positions back into
 // cursor times. Times past the mapped range pass through with an offset of one.
 double DrawnTime(double t){if(t<=first)return t;foreach(var s in axis){if(t<=s.RawEnd)return s.Mapped+(t-s.RawStart)*(s.MappedEnd-s.Mapped)/(s.RawEnd-s.RawStart);}return mapped+t-last;}
 // Both functions interpolate linearly within a segment. For example, an idle segment from raw 60
 // to 1060 drawn 4 µs wide from 60 puts raw 560 at 62. No segment has zero width, so the divisions
 // are always defined.
 double RawTime(double t){if(t<=first)return t;foreach(var s in axis){if(t<=s.MappedEnd)return s.RawStart+(t-s.Mapped)*(s.RawEnd-s.RawStart)/(s.MappedEnd-s.Mapped);}return last+t-mapped;}
 double viewStart=DrawnTime(first),viewSpan=Math.Max(.001,DrawnTime(last)-viewStart);
 // The plot width is the scroller width minus 115 pixels (or 1100 before layout), times scale,
 // with a minimum of 900. For example, a 1215-pixel scroller at scale 2 gives 2200. The 85-pixel
 // left margin holds the trace labels.
 double W=Math.Max(900,(WaveScroll.ActualWidth>150?WaveScroll.ActualWidth-115:1100)*scale);Wave.Width=W+100;Wave.Height=600;TimelineWave.Width=Wave.Width;
 double TimeToX(double t)=>85+(DrawnTime(t)-viewStart)/viewSpan*W;double XToTime(double x)=>RawTime(viewStart+(x-85)/W*viewSpan);
 timeToX=TimeToX;xToTime=XToTime;
 var colors=new[]{Brushes.MediumSeaGreen,Brushes.DodgerBlue,Brushes.Orange,Brushes.Violet};
 for(int line=0;line<4;line++)
 {
 int level(Sample x)=>line==0?x.Cs:line==1?x.Sclk:line==2?x.Mosi:x.Miso;double mid=113+line*78;Label(new[]{"CS","SCLK","MOSI","MISO"}[line],12,mid-8,colors[line]);
 double Y(Sample x)=>mid+(level(x)==1?-14:14);
 var poly=new Polyline{Stroke=colors[line],StrokeThickness=1.7};
 // Above 150000 samples, only every stride-th sample is plotted. For example, 300000 samples gives
 // stride 2, while integer division keeps stride 1 up to 299999.
 int stride=Math.Max(1,samples.Count/150_000);
 poly.Points.Add(new(TimeToX(samples[0].Us),Y(samples[0])));
 // Each plotted sample adds a point at its time at the previous level, then a point at its own
 // level, which draws a square step.
 int i=stride;for(; i<samples.Count;i+=stride){var prv=samples[i-stride];var cur=samples[i];poly.Points.Add(new(TimeToX(cur.Us),Y(prv)));poly.Points.Add(new(TimeToX(cur.Us),Y(cur)));}
 // Adds the last sample when the strided loop did not land on it. For example, six samples at
 // stride 2 plot indices 2 and 4, so index 5 is added here.
 if((samples.Count-1)%stride!=0){var tail=samples[^1];poly.Points.Add(new(TimeToX(tail.Us),Y(tail)));}
 Wave.Children.Add(poly);
 }
 void Label(string value,double x,double y,Brush color,double font=12){var tb=new TextBlock{Text=value,Foreground=color,FontSize=font,FontWeight=FontWeights.SemiBold};Canvas.SetLeft(tb,x);Canvas.SetTop(tb,y);Wave.Children.Add(tb);}
 // Bars are at least 2 pixels wide, and captions appear only on bars at least 33 pixels wide.
 void Mark(double start,double end,double y,Brush brush,string caption){double x=TimeToX(start),width=Math.Max(2,TimeToX(end)-x);var r=new Rectangle{Width=width,Height=25,Fill=brush,RadiusX=3,RadiusY=3};Canvas.SetLeft(r,x);Canvas.SetTop(r,y);Wave.Children.Add(r);if(width>=33)Label(caption,x+4,y+5,Brushes.White,10);}

 foreach(var p in packetMarks)
 {
 Mark(p.Start,p.End,22,new SolidColorBrush(Color.FromRgb(45,83,123)),$"Packet #{p.Packet}");
 // A bit count that is not a multiple of 8 gets a red bar; 35 bits, for example, shows
 // "INCOMPLETE: 3 bits".
 if(p.Bits%8!=0)Mark(p.Start,p.End,495,Brushes.Firebrick,$"INCOMPLETE: {p.Bits%8} bits");
 }
 foreach(var b in byteMarks)
 {
 Mark(b.Start,b.End,411,new SolidColorBrush(Color.FromRgb(41,94,151)),$"MOSI {b.Mosi:X2}");
 Mark(b.Start,b.End,439,new SolidColorBrush(Color.FromRgb(103,76,157)),$"MISO {b.Miso:X2}");
 }
 // Gap labels depend only on this checkbox. Each sits at the drawn midpoint between neighbouring
 // packets, and packets that touch or overlap get none. For example, a 2500 µs gap reads "2.50
 // ms".
 if(CompressIdleCheck?.IsChecked==true)
 {
 for(int p=1;p<packetMarks.Count;p++)
 {
 var before=packetMarks[p-1];var after=packetMarks[p];if(after.Start<=before.End)continue;double gap=after.Start-before.End;double x=(TimeToX(before.End)+TimeToX(after.Start))/2;
 string text=gap>=1_000_000?$"{gap/1_000_000:F2} s":gap>=1000?$"{gap/1000:F2} ms":$"{gap:F2} µs";
 Wave.Children.Add(new Line{X1=x,X2=x,Y1=75,Y2=565,Stroke=Brushes.Goldenrod,StrokeThickness=1,StrokeDashArray=new DoubleCollection{3,4},Opacity=.8,IsHitTestVisible=false});
 var marker=new TextBlock{Text=text,Foreground=Brushes.Goldenrod,FontSize=10,FontWeight=FontWeights.SemiBold};marker.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));Canvas.SetLeft(marker,x-marker.DesiredSize.Width/2);Canvas.SetTop(marker,548);Wave.Children.Add(marker);
 }
 }
 if(TimelineCheck?.IsChecked==true)
 {
 var rulerColor=new SolidColorBrush(Color.FromRgb(155,182,213));var visibleEnd=Wave.Width-15;
 TimelineWave.Children.Add(new Line{X1=85,X2=visibleEnd,Y1=22,Y2=22,Stroke=rulerColor,StrokeThickness=.8,Opacity=.65});
 // Timeline labels measure time from the start of the first decoded packet, so a packet starting
 // 1500 µs later reads "1.500 ms".
 double captureStart=packetMarks.Count>0?packetMarks[0].Start:0;
 double[] labelRight=new double[3];
 foreach(var p in packetMarks)
 {
 if(p.Start<first||p.Start>last)continue;double x=TimeToX(p.Start);if(x<85||x>visibleEnd)continue;
 TimelineWave.Children.Add(new Line{X1=x,X2=x,Y1=0,Y2=22,Stroke=rulerColor,StrokeThickness=1,StrokeDashArray=new DoubleCollection{3,2},IsHitTestVisible=false});
 double delta=p.Start-captureStart;string text=delta>=1_000_000?$"{delta/1_000_000:F3} s":$"{delta/1000:F3} ms";
 var label=new TextBlock{Text=text,Foreground=rulerColor,FontFamily=new FontFamily("Consolas"),FontSize=11,IsHitTestVisible=false};label.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));
 // Labels are clamped inside the canvas and stacked in up to three rows. Each takes the first row
 // where it starts at least 4 pixels past the previous label. A label with no room is dropped, but
 // its tick stays.
 double left=Math.Max(85,Math.Min(Wave.Width-label.DesiredSize.Width,x-2));int row=-1;for(int i=0;i<labelRight.Length;i++)if(left>=labelRight[i]+4){row=i;break;}
 if(row<0)continue;labelRight[row]=left+label.DesiredSize.Width;Canvas.SetLeft(label,left);Canvas.SetTop(label,28+row*18);TimelineWave.Children.Add(label);
 }
 }
 if(CursorsCheck?.IsChecked==true)
 {
 // Unlike DisplayChanged, unset cursors here are placed at 35% and 65% of the current view, which
 // is the padded packet when one is focused.
 if(cursorA==null)cursorA=first+(last-first)*.35;if(cursorB==null)cursorB=first+(last-first)*.65;
 if(cursorA.HasValue)Cursor(cursorA.Value,Brushes.Yellow,"C1");if(cursorB.HasValue)Cursor(cursorB.Value,Brushes.Magenta,"C2");
 // Cursor times are raw, so Δt shows real elapsed microseconds even when idle time is compressed.
 if(cursorA.HasValue&&cursorB.HasValue)Label($"Δt = {Math.Abs(cursorB.Value-cursorA.Value):F3} µs",105,580,Brushes.Yellow,11);
 }
 void Cursor(double t,Brush color,string name)
 {
 double x=TimeToX(t);var line=new Line{X1=x,X2=x,Y1=15,Y2=570,Stroke=color,StrokeThickness=1,StrokeDashArray=new DoubleCollection{3,3}};Wave.Children.Add(line);
 // The tag ignores hit testing, so a click on it reaches the canvas handler.
 var tag=new Border{Background=color,Padding=new Thickness(4,2,4,2),CornerRadius=new CornerRadius(2),IsHitTestVisible=false,Child=new TextBlock{Text=name,Foreground=Brushes.Black,FontSize=11,FontWeight=FontWeights.Bold}};Canvas.SetLeft(tag,x-9);Canvas.SetTop(tag,0);Wave.Children.Add(tag);
 }
 }
}
