// Stand-in for the Pico capture device and its serial forwarder: clocks the SPI transactions given on the
// command line as mode 0, MSB first, and streams them as SLA frames to the window's live port.
// Usage: PicoStream MOSIHEX[:MISOHEX] ...   e.g. 9F000000:00EF4018 0600 (missing MISO bytes are zero)
using System.Diagnostics;
using System.Net.Sockets;
const int SampleHz=1000000,WordsPerLine=8;
var clock=Stopwatch.StartNew(); using var client=new TcpClient("127.0.0.1",19026); using var writer=new StreamWriter(client.GetStream(),System.Text.Encoding.ASCII){NewLine="\n",AutoFlush=true};
int packet=0;
foreach(var arg in args)
{
 var parts=arg.Split(':');var mosi=Convert.FromHexString(parts[0]);var miso=parts.Length>1?Convert.FromHexString(parts[1]):[];
 // Per bit one slot with SCLK low and the data set, then one with SCLK high. A slot is bit 2 SCLK, bit 1 MISO, bit 0 MOSI.
 var slots=new List<uint>();
 for(int b=0;b<mosi.Length;b++)for(int bit=7;bit>=0;bit--){uint d=(uint)((b<miso.Length?miso[b]>>bit&1:0)<<1|mosi[b]>>bit&1);slots.Add(d);slots.Add(4|d);}
 // Ten slots per word, the first at shift 27; the last word is padded with idle slots.
 var words=new List<uint>();for(int i=0;i<slots.Count;i+=10){uint w=0;for(int k=0;k<10;k++)w|=(i+k<slots.Count?slots[i+k]:0)<<(27-3*k);words.Add(w);}
 packet++;ulong startUs=(ulong)(clock.Elapsed.Ticks/10);
 writer.WriteLine($"SLA_BEGIN PACKET={packet} START_US={startUs} WORDS={words.Count} SAMPLE_HZ={SampleHz}");
 for(int i=0;i<words.Count;i+=WordsPerLine)writer.WriteLine($"SLA_RAW {i} "+string.Join(" ",words.Skip(i).Take(WordsPerLine).Select(w=>w.ToString("X8"))));
 writer.WriteLine($"SLA_END PACKET={packet} WORDS={words.Count}");
 // The device is busy for the frame's capture time before it can start the next one.
 Thread.Sleep(TimeSpan.FromMicroseconds(words.Count*10*1e6/SampleHz+1000));
}
