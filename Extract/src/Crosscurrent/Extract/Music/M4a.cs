/*
 * Finds the song table in a little-endian image whose stored pointers are offset by Base, walks
 * each song's per-track bytecode frame by frame into notes and controller timelines, and renders
 * those notes as interleaved stereo floats at SR. SongList and FanfareTable both build on
 * FindSongTable's scan. RenderSong calls Sequence first, then expands each track's Tl change lists
 * into per-frame Ctl arrays with Step, which NotePcm reads. NotePcm resolves a voice through
 * PickVoice, builds an envelope with DspEnv or PsgEnv and adds into one shared mix buffer, while
 * decoded samples are shared across calls through a WaveCache.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Crosscurrent.Extract.Music;

public static class M4a
{
    /// <summary>
    /// A stored pointer p maps to file offset p-Base, so 0x08000100 is offset 0x100.
    /// </summary>
    public const int SR = 32768, Base = 0x08000000;
    /// <summary>
    /// SPF is output samples per frame: 32768/59.7275 ≈ 548.625.
    /// </summary>
    public const double FPS = 59.7275, SPF = SR / FPS;

    /// <summary>
    /// Positions of each controller in Trk.Cur, Tl and Ctl; Sequence and NotePcm index those arrays
    /// with the same numbers written as literals.
    /// </summary>
    const int KVol = 0, KPan = 1, KBend = 2, KBendr = 3, KTune = 4, KMod = 5, KLfos = 6, KLfodl = 7, KModt = 8, KKsh = 9;

    static uint Rd32(byte[] d, int o) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o, 4));

    /// <summary>
    /// Returns null when the four bytes run past the data or the pointer falls outside [Base,
    /// Base+length).
    /// </summary>
    static int? Rp(byte[] d, int o)
    {
        if (o<0 || o+4>d.Length) return null;
        long a = Rd32(d,o);
        if (a<Base || a>=Base+d.Length) return null;
        return (int)(a-Base);
    }

    /// <summary>
    /// Marks every aligned word that is an in-range, 4-aligned pointer, then from each start counts
    /// consecutive 8-byte entries whose first word points at a plausible header and whose next
    /// 16-bit value is at most 32. The longest run wins, and fewer than 100 entries throws.
    /// </summary>
    public static (int Off, int N) FindSongTable(byte[] d)
    {
        int n = d.Length;
        bool Okp(int k){ uint l=Rd32(d,k*4); return l>=Base && l<Base+n && (l&3)==0; }
        // Header layout as read here: byte 0 is the track count, the word at +4 a pointer, and
        // track pointers follow from +8. Zero tracks is accepted, and more than 16 is rejected.
        bool Hdr(uint p){ long m=p-Base; if(m<0||m+8>n) return false; int ntr=d[m]; if(ntr==0) return true; if(ntr>16||m+8+4*ntr>n) return false; uint b=Rd32(d,(int)m+4); if(b<Base||b>=Base+n) return false; for(int i=0;i<ntr;i++){ uint t=Rd32(d,(int)m+8+4*i); if(t<Base||t>=Base+n) return false; } return true; }
        int words = n/4;
        var ok = new bool[words];
        for(int i=0;i<words;i++) ok[i]=Okp(i);
        int best=0, boff=0; var used=new HashSet<int>();
        for(int i=0;i<words-2;i++){
            if(!ok[i]||!ok[i+2]||used.Contains(i)) continue;
            int j=0;
            // Each matched entry goes into used, so a start inside an already counted run is not
            // scanned again.
            while(i+2*j+2<=words && ok[i+2*j] && Hdr(Rd32(d,(i+2*j)*4)) && BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan((i+2*j)*4+4,2))<=32){ used.Add(i+2*j); j++; }
            if(j>best){ best=j; boff=i*4; }
        }
        if(best<100) throw new ExtractException(3,"no_song_table",
            "This does not look like a Gen 3 (Emerald/FireRed) ROM: no song table found.");
        return (boff,best);
    }

    public sealed record Song(int Index, int Hdr, int Ms, int Me);

    public static List<Song> SongList(byte[] d)
    {
        var (boff,n)=FindSongTable(d); var r=new List<Song>();
        // skip leading entries whose header has no tracks
        while(n>0){ int? h0=Rp(d,boff); if(h0 is null||d[h0.Value]!=0) break; boff+=8; n--; }
        // Hdr is -1 when the entry's pointer is out of range; Ms and Me are the two shorts at +4
        // and +6.
        for(int i=0;i<n;i++) r.Add(new Song(i, Rp(d,boff+i*8)??-1,
            BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(boff+i*8+4,2)),
            BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(boff+i*8+6,2))));
        return r;
    }

    // Music entries: both table shorts are zero and the first track does not end at once.
    public static bool IsMusic(byte[] d, Song e) =>
        e.Hdr>=0 && e.Ms==0 && e.Me==0 && d[e.Hdr]>0 && Rp(d,e.Hdr+8) is int k && d[k]!=0xB1;

    /// <summary>
    /// Candidates are entries with both shorts equal to 2, more than one track, and a first track
    /// that does not open with 0xB1. The scan then looks for 4-byte records (id, p) with id-1 a
    /// candidate, p in 16..1000 and no repeated id. The longest run is returned if it has at least
    /// 8 records, otherwise an empty list.
    /// </summary>
    public static List<(int Index, int song, int N)> FanfareTable(byte[] d, List<Song> songs)
    {
        var head=songs.Where(e=>e.Hdr>=0 && e.Ms==2 && e.Me==2 && d[e.Hdr]>1 && Rp(d,e.Hdr+8) is int k && d[k]!=0xB1)
            .Select(e=>e.Index).ToHashSet();
        int best=0, boff=0;
        int o=0;
        while(o+4<=d.Length){
            int j=0; var ids=new HashSet<int>();
            while(o+4*j+4<=d.Length){
                int i=BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o+4*j,2)), p=BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o+4*j+2,2));
                if(!head.Contains(i-1)||p<16||p>1000||!ids.Add(i)) break;
                j++;
            }
            if(j>best){ best=j; boff=o; }
            // Skips past the whole run, or one record when nothing matched.
            o+=4*Math.Max(j,1);
        }
        var r=new List<(int,int,int)>();
        if(best<8) return r;
        for(int i=0;i<best;i++) r.Add((i, BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(boff+4*i,2)), BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(boff+4*i+2,2))));
        return r;
    }
    /// <summary>
    /// Fields come from a 12-byte voice record: type at byte 0, key at 1, pan at 3, envelope bytes
    /// at 8..11; Off is the record's offset.
    /// </summary>
    public readonly record struct Voice(int Type,int Key,int Pan,int A,int D,int S,int R,int Off);

    /// <summary>
    /// Start and End are frames, and End stays -1 while the note sounds. Gate is ticks left, set to
    /// 1&lt;&lt;30 for ties so that only 0xCE can end them.
    /// </summary>
    public sealed class Note
    {
        public int Track,Start,Key,Vel,Voice,Ksh,Gate;
        public bool Tie;
        public int End=-1;
    }

    /// <summary>
    /// Per-track playback state. Pc is a file offset, Stack holds at most four return offsets, and
    /// Visit keeps the first frame each offset ran, which lets a backward jump name the frame it
    /// returns to.
    /// </summary>
    public sealed class Trk
    {
        public int Pc,Wait,Rep,Gate,Voice;
        public int Key=60,Vel=100;
        public bool Done;
        public (int Pc,int Frame)? Goto;
        public List<int> Stack=new();
        public List<Note> Live=new(),Notes=new();
        public List<(int Frame,int V)>[] Tl;
        public int[] Cur;
        public int[][] Ctl=null!;
        public Dictionary<int,int> Visit=new();
        public Trk(int pc)
        {
            Pc=pc;
            // Volume starts at 100, bend range at 2 and index 6 at 22.
            Cur=new[]{100,0,0,2,0,0,22,0,0,0};
            Tl=Enumerable.Range(0,10).Select(_=>new List<(int,int)>()).ToArray();
            for(int i=0;i<10;i++) Tl[i].Add((0,Cur[i]));
        }
        /// <summary>
        /// Only changes are appended; frames never decrease, so each Tl list stays sorted as Step
        /// requires.
        /// </summary>
        public void Set(int k,int v,int f){ if(Cur[k]!=v){ Cur[k]=v; Tl[k].Add((f,v)); } }
    }

    public sealed record Seq(List<Note> Notes,List<Trk> Trk,int NFrames,(int Pc,int Frame)? Loop);

    /// <summary>
    /// Tick counts indexed by the command's distance from 0x80 for waits, or from 0xCF for note
    /// lengths.
    /// </summary>
    public static readonly int[] Clk={0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,
        28,30,32,36,40,42,44,48,52,54,56,60,64,66,68,72,76,78,80,84,88,90,92,96};

    /// <summary>
    /// Each frame adds bpm to frac and runs one tick per 150 accumulated, so bpm 150 gives one tick
    /// a frame and 300 gives two. The limit for the default 600 seconds is 35836 frames.
    /// </summary>
    public static Seq Sequence(byte[] d,int hdr,int maxsec=600,CancellationToken ct=default)
    {
        int nt=d[hdr]; var tr=new List<Trk>();
        for(int i=0;i<nt;i++){ int? p=Rp(d,hdr+8+4*i); if(p!=null) tr.Add(new Trk(p.Value)); }
        int bpm=150, frac=0, f=0, lim=(int)(maxsec*FPS);
        (int Pc,int Frame)? jump=null; var jumps=new List<(int Track,int Frame,int Target)>();
        while(f<lim)
        {
            // Cancellation is checked once every 256 frames.
            if((f&255)==0) ct.ThrowIfCancellationRequested();
            frac+=bpm;
            while(frac>=150){
                frac-=150;
                for(int ti=0;ti<tr.Count;ti++){
                    var t=tr[ti]; if(t.Done) continue;
                    foreach(var nn in t.Live) if(nn.End<0 && nn.Gate>0){ nn.Gate--; if(nn.Gate==0) nn.End=f; }
                    t.Live.RemoveAll(n=>n.End>=0);
                    if(t.Wait>0) t.Wait--;
                    // At most 200 commands run per tick, so a chain with no wait cannot spin. 0xB2
                    // records only a track's first jump, with the frame its target first ran; 0xB3
                    // and 0xB4 call and return; 0xB5 repeats a block, a count of 0 meaning
                    // forever.
                    for(int guard=0;t.Wait<=0 && !t.Done && guard<200;guard++){
                        t.Visit.TryAdd(t.Pc,f);
                        byte ev=d[t.Pc++];
                        if(ev>=0xCF){
                            int g=ev>0xCF?Clk[ev-0xCF]:0;
                            // Key, velocity and extra gate are each read only while the next byte
                            // is below 128; otherwise the track's previous values are reused.
                            if(d[t.Pc]<128){ t.Key=d[t.Pc++]; if(d[t.Pc]<128){ t.Vel=d[t.Pc++]; if(d[t.Pc]<128) t.Gate=d[t.Pc++]; } }
                            var n=new Note{Track=ti,Start=f,Key=t.Key,Vel=t.Vel,Voice=t.Voice,Ksh=t.Cur[9],Gate=g!=0?g+t.Gate:1<<30,Tie=g==0};
                            t.Notes.Add(n); t.Live.Add(n);
                        }
                        else if(ev>=0x80 && ev<=0xB0) t.Wait=Clk[ev-0x80];
                        else if(ev==0xB1) t.Done=true;
                        else if(ev==0xB2){ int ta=(int)Rd32(d,t.Pc)-Base; if(t.Goto is null){ int of; t.Goto=(f, t.Visit.TryGetValue(ta,out of)?of:f); jumps.Add((ti,f,t.Goto.Value.Frame)); } t.Pc=ta; }
                        else if(ev==0xB3){ if(t.Stack.Count<4) t.Stack.Add(t.Pc+4); t.Pc=(int)Rd32(d,t.Pc)-Base; }
                        else if(ev==0xB4){ if(t.Stack.Count>0){ t.Pc=t.Stack[^1]; t.Stack.RemoveAt(t.Stack.Count-1);} }
                        else if(ev==0xB5){ int r=d[t.Pc]; if(r==0) t.Pc=(int)Rd32(d,t.Pc+1)-Base; else{ t.Rep++; if(t.Rep<r) t.Pc=(int)Rd32(d,t.Pc+1)-Base; else{ t.Rep=0; t.Pc+=5; } } }
                        else if(ev==0xB9) t.Pc+=3;
                        else if(ev==0xBA) t.Pc+=1;
                        else if(ev==0xBB){ bpm=d[t.Pc]*2; t.Pc++; }
                        else if(ev==0xBC){ t.Set(9,(sbyte)d[t.Pc],f); t.Pc++; }
                        else if(ev==0xBD) t.Voice=d[t.Pc++];
                        else if(ev>=0xBE && ev<=0xC5 || ev==0xC8){
                            // Maps the command to a controller index: 0xBE→0, 0xBF→1, 0xC0→2,
                            // 0xC1→3, 0xC2→6, 0xC3→7, 0xC4→5, 0xC5→8, 0xC8→4.
                            int c=ev==0xBE?0:ev==0xBF?1:ev==0xC0?2:ev==0xC1?3:ev==0xC2?6:ev==0xC3?7:ev==0xC4?5:ev==0xC5?8:4;
                            // Pan, bend and tune are stored centred, so 64 becomes 0.
                            int v=d[t.Pc++]; if(c==1||c==2||c==4) v-=64;
                            t.Set(c,v,f);
                        }
                        else if(ev==0xCD) t.Pc+=2;
                        else if(ev==0xCE){ int key=-1; if(d[t.Pc]<128) key=d[t.Pc++];
                            // Ends only the first live tied note that matches the key, or any tied
                            // note when no key byte follows.
                            foreach(var n in t.Live) if(n.Tie && (key<0||n.Key==key) && n.End<0){ n.End=f; break; } }
                    }
                    t.Live.RemoveAll(n=>n.End>=0);
                }
            }
            f++;
            if(tr.All(t=>t.Done)) break;
            // Stops once every running track has jumped back. The loop is taken from the latest
            // recorded jump.
            if(jumps.Count>0 && tr.All(t=>t.Done || t.Goto!=null)){
                // Loop's first field gets the target's frame and the second the frame of the jump
                // with the latest frame.
                var bestj=jumps[0]; foreach(var jj in jumps) if(jj.Frame>bestj.Frame) bestj=jj;
                jump=(bestj.Target,bestj.Frame); break;
            }
        }
        // Notes still sounding are closed at the final frame.
        var notes=new List<Note>(); foreach(var t in tr) foreach(var n in t.Notes){ if(n.End<0) n.End=f; notes.Add(n); }
        return new Seq(notes,tr,f,jump);
    }

    /// <summary>
    /// Expands a sorted change list into one value per frame; tl must be non-empty, which the Trk
    /// constructor ensures.
    /// </summary>
    static int[] Step(List<(int Frame,int V)> tl,int nf){ var r=new int[nf]; int i=0,val=tl[0].V,f=0; while(f<nf){ while(i<tl.Count && tl[i].Frame<=f) val=tl[i++].V; r[f]=val; f++; } return r; }

    /// <summary>
    /// Amount added to the running sample for each 4-bit code.
    /// </summary>
    static readonly short[] Bd={0,1,4,9,16,25,36,49,-64,-49,-36,-25,-16,-9,-4,-1};

    // Sampled-voice envelope: the attack adds a/255 per frame, the decay scales by dd/256 down to
    // the sustain level, and after the hold the release scales by r/256 per frame.
    public static float[] DspEnv(int a,int dd,int s,int r,int nhold,int nfr)
    {
        // An attack value of 0 or 255 jumps straight to full level. A value of 51 reaches 1.0 in
        // five frames.
        var e=new float[nfr]; double val=0; double tgt=s/255.0; int phase=0;
        for(int f=0;f<Math.Min(nhold,nfr);f++){
            if(phase==0){ val=a==0||a==255?1.0:Math.Min(1.0,val+a/255.0); if(val>=1.0) phase=1; }
            else if(phase==1){ val=Math.Max(val*dd/256.0,tgt); if(val<=tgt+1e-4) phase=2; }
            e[f]=(float)val;
        }
        // Release starts from whatever level the hold ended on, even mid-attack, and r=0 gives
        // silence.
        for(int f=nhold;f<nfr;f++) e[f]=r!=0?(float)(val*Math.Pow(r/256.0,f-nhold+1)):0;
        return e;
    }

    // Tone-voice envelope on a 0..15 scale: attack, decay and release move one step every
    // a, dd and r frames.
    public static float[] PsgEnv(int a,int dd,int s,int r,int nhold,int nfr)
    {
        // An attack of 0 starts at 15, already in decay. With a=2, the level rises one step every
        // 2 frames, so it reaches 15 after 30 frames; dd=0 drops straight to s.
        var e=new float[nfr]; int v=a!=0?0:15, c=0, ph=a==0?1:0;
        for(int f=0;f<Math.Min(nhold,nfr);f++){
            if(ph==0){ c++; if(c>=a){ c=0; v++; } if(v>=15){ v=15; ph=1; } }
            else if(ph==1){ if(v>s){ if(dd==0) v=s; else { c++; if(c>=dd){ c=0; v--; } } } else ph=2; }
            e[f]=v/15f;
        }
        if(nhold<nfr){
            int val=v;
            // With r=0, the first release frame keeps the held level and then it falls to 0.
            for(int f=nhold;f<nfr;f++){ e[f]=val/15f; if(r==0) val=0; else { c++; if(c>=r){ c=0; val=Math.Max(0,val-1); } } }
        }
        return e;
    }

    /// <summary>
    /// Two tables built lazily under a lock: index 0 has 32767 entries from a 15-bit register, and
    /// index 1 has 127 from a 7-bit register.
    /// </summary>
    static readonly float[][] NoiseTabs=new float[2][];
    static readonly double[] NoiseClk=Enumerable.Range(0,128).Select(NoiseClock).ToArray();
    public static float[] NoiseSeq(bool shortMode)
    {
        int i=shortMode?1:0;
        lock(NoiseTabs){ if(NoiseTabs[i]!=null) return NoiseTabs[i]!; int l=shortMode?127:32767, q=shortMode?7:15;
            var t=new float[l]; int x=l;
            // Emits the low bit as ±1 and feeds the XOR of the two low bits back into bit q-1. The
            // seed l sets all q bits.
            for(int j=0;j<t.Length;j++){ t[j]=(x&1)!=0?1:-1; int bit=(x^(x>>1))&1; x=(x>>1)|(bit<<(q-1)); }
            return NoiseTabs[i]=t; }
    }
    /// <summary>
    /// Builds 60 (n, r) pairs and indexes them by key-21 clamped to 0..59, so key 21 gives (13,7)
    /// and 524288/(7·16384) ≈ 4.57; r=0 counts as 0.5.
    /// </summary>
    static double NoiseClock(int key)
    {
        var order=new List<(int N,int R)>();
        for(int m=13;m>1;m--) foreach(int r in new[]{7,6,5,4}) order.Add((m,r));
        foreach(int r in new[]{7,6,5,4}) order.Add((1,r));
        foreach(int r in new[]{7,6,5,4}) order.Add((0,r));
        foreach(int r in new[]{3,2,1,0}) order.Add((0,r));
        var (n,rr)=order[Math.Min(Math.Max(key-21,0),59)];
        return (1<<19)/((rr==0?0.5:rr)*Math.Pow(2,n+1));
    }

    /// <summary>
    /// Type 0x40 reads a record index from the byte table at +8, indexed by key, then looks in the
    /// group at +4. Type 0x80 uses the key itself as the index. More than three levels of nesting,
    /// or a bad pointer, gives null.
    /// </summary>
    public static Voice? PickVoice(byte[] d,int vg,int idx,int key,int depth=0)
    {
        long s=vg+idx*12L; if(s+12>d.Length||depth>3) return null;
        int o=(int)s,type=d[o];
        if(type==0x40){
            int? kg=Rp(d,o+4), km=Rp(d,o+8); return kg is null||km is null?null:PickVoice(d,kg.Value,d[km.Value+Math.Min(key,127)],key,depth+1);
        }
        if(type==0x80){
            int? kg=Rp(d,o+4); return kg is null?null:PickVoice(d,kg.Value,Math.Min(key,127),key,depth+1);
        }
        return new Voice{Type=type,Key=d[o+1],Pan=d[o+3],A=d[o+8],D=d[o+9],S=d[o+10],R=d[o+11],Off=o};
    }

    public sealed record Wave(float[] Pcm,double Freq,bool Loop,int LoopStart,int Size);

    /// <summary>
    /// Keyed by sample header offset; the concurrent dictionary lets several renders share one
    /// cache.
    /// </summary>
    public sealed class WaveCache : ConcurrentDictionary<int,Wave>{}

    /// <summary>
    /// The 16-byte header holds: a u16 format (1 means compressed), a u16 whose bit 0x4000 marks a
    /// loop, frequency ×1024, loop start and size. Size is capped at 4 MiB and at the bytes left.
    /// </summary>
    static Wave DecodeWave(byte[] d,int o,WaveCache cache)
    {
        if(cache.TryGetValue(o,out var cached)) return cached;
        int st=BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o)), li=BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o+2));
        uint mc=Rd32(d,o+4), lo=Rd32(d,o+8); long sz=Rd32(d,o+12);
        if(sz>4_194_304 || o+16+sz>d.Length) sz=Math.Min(Math.Min(sz,4_194_304),d.Length-o-16);
        int n=(int)Math.Max(sz,0);
        float[] pcm;
        if(st==1){
            // compressed: 33-byte blocks holding a start sample followed by 63 4-bit deltas
            var tmp=new List<float>();
            // Only 63 of the 64 nibbles in each block are used, low nibble first, and a partial
            // trailing block is dropped. Starting at 10, code 2 adds 4 to give 14.
            for(int b=0;b<n-32;b+=33){
                int v=(sbyte)d[o+16+b]; tmp.Add(Math.Clamp(v,-128,127)/128f);
                for(int i=0;i<63;i++){ int nb=d[o+16+b+1+i/2], code=(i&1)==0?nb&15:nb>>4; v+=Bd[code]; tmp.Add(Math.Clamp(v,-128,127)/128f); }
            }
            pcm=tmp.ToArray();
        }
        else { pcm=new float[n]; for(int i=0;i<n;i++) pcm[i]=(sbyte)d[o+16+i]/128f; }
        // one trailing sample repeating the last one, so interpolation can read past the end
        var buf=new float[pcm.Length+1]; pcm.CopyTo(buf,0); buf[pcm.Length]=pcm.Length>0?pcm[^1]:0;
        // LoopStart is clamped to the last sample index.
        var w=new Wave(buf,mc/1024.0,(li&0x4000)!=0,(int)Math.Min(lo,(uint)Math.Max(pcm.Length-1,0)),pcm.Length);
        cache[o]=w; return w;
    }

    /// <summary>
    /// Renders one note into mix from its start sample. A positive lim cuts the gate at the
    /// loop-end frame, and 90 frames are added for release.
    /// </summary>
    static void NotePcm(byte[] d,int vg,Note n,Trk trk,int nfTotal,WaveCache wc,int lim,float[] mix)
    {
        int a=n.Start, gateEnd=lim>0?Math.Min(n.End,lim):n.End; if(PickVoice(d,vg,n.Voice,n.Key)is not {} vOrNull || gateEnd<a) return;
        var vv=vOrNull;
        // The low three bits choose the generator: 0 is a sample, 1–2 a pulse, 3 a 32-step wave
        // and 4+ noise; bit 8 fixes the pitch.
        int ty=vv.Type&7; bool fixedPitch=(vv.Type&8)!=0;
        int nh=Math.Max(gateEnd-a,1), nfr=nh+90;
        Wave? w=null; float[] env;
        if(ty==0){
            int? wo=Rp(d,vv.Off+4); if(wo is null) return;
            w=DecodeWave(d,wo.Value,wc); if(w.Size<2) return;
            env=DspEnv(vv.A,vv.D,vv.S,vv.R,nh,nfr);
        }
        else env=PsgEnv(vv.A&7,vv.D&7,vv.S&15,vv.R&7,nh,nfr);
        // trim where the envelope stays below 0.003, keeping a 2-frame overhang
        int p1=-1,p2=-1; for(int f=0;f<env.Length;f++) if(env[f]>0.003f){ if(p1<0) p1=f; p2=f; }
        if(p1<0 || p1>nh) return;    // inaudible from the start
        nfr=Math.Min(nfr,p2+2);
        // Start frame 10 lands at sample round(5486.25) = 5486.
        int nsm=(int)(nfr*SPF), off=(int)Math.Round(a*SPF);
        float[]? duty=null, seq=null; double sweep=0, ph=0;
        int rev=w?.Size??0;
        if(ty is 1 or 2) sweep=new[]{.125,.25,.5,.75}[d[vv.Off+4]&3];
        else if(ty==3){ int? wp=Rp(d,vv.Off+4); if(wp is null) return;
            // Sixteen bytes give 32 nibbles, high nibble first, scaled so 0 maps to -1 and 15 to
            // 1.
            duty=new float[32]; for(int i=0;i<32;i++){ int b=d[wp.Value+i/2]; duty[i]=(i%2==0?b>>4:b&15)/7.5f-1; } }
        else if(ty>=4) seq=NoiseSeq((d[vv.Off+4]&1)!=0);
        int ksh=n.Ksh, note=fixedPitch?vv.Key:n.Key+ksh;   // fixed-pitch zones ignore the note's key
        double ncf=ty>=4?NoiseClk[Math.Clamp(note,0,127)]:0;
        // cm is the number of stereo frames in mix.
        var ctl=trk.Ctl; double plo=0,prt=0; int prev=-1; double vol=0; double pan=0,freq=0,pos=0,g=0,cf=0; int cm=mix.Length/2;
        for(int ev=0;ev<nsm;ev++){
            int f=Math.Min((int)(ev/SPF),nfr-1);
            // Controllers and gain are recomputed once per frame, not per sample.
            if(f!=prev){
                prev=f; int fg=Math.Min(f+n.Start,nfTotal-1);
                // Pitch offset in semitones is bend·range/64 + tune/64, so bend 32 with range 2
                // adds one semitone. Voice pan applies only when its bit 7 is set.
                vol=ctl[0][fg]/127.0; pan=ctl[1][fg]+(vv.Pan>=128?(vv.Pan-128)-64:0); double ksp=ctl[2][fg]*ctl[3][fg]/64.0+ctl[4][fg]/64.0;
                int lfs=ctl[5][fg];
                // The LFO phase counts frames past the delay times speed/256 cycles. Mode 0 bends
                // pitch, 1 scales volume and 2 moves pan.
                if(lfs!=0){ int td=Math.Max(f-ctl[7][fg],0); double dep=td*ctl[6][fg]/256.0;
                    double sn=td>0?Math.Sin(2*Math.PI*dep):0, lv=lfs*sn;
                    switch(ctl[8][fg]){ case 0: ksp+=lv/64.0; break; case 1: vol*=1-.5*(lfs/127.0)*(.5+.5*sn); break; case 2: pan+=lfs*sn/2; break; }
                }
                g=n.Vel/127.0*vol*env[f]*(ty==0?1.0:0.6)*.5;
                // Centre pan gives both gains 1, and -64 gives left 1 and right 0.
                double panc=Math.Clamp(pan,-64,63); plo=Math.Min(1,(64-panc)/64); prt=Math.Min(1,(panc+64)/64);
                // freq is source samples advanced per output sample.
                if(ty==0) freq=w!.Freq*Math.Pow(2,((fixedPitch?0:note-60)+ksp)/12.0)/SR;
                else if(ty<=3) cf=440*Math.Pow(2,(note-69+ksp)/12.0);
            }
            double sa;
            if(ty==0){
                double tq=pos; pos+=freq;
                if(w!.Loop && rev>w.LoopStart+1 && tq>=rev) tq=w.LoopStart+(tq-w.LoopStart)%(rev-w.LoopStart);
                if(tq<rev-1){ int i=Math.Min((int)tq,rev-1); double fr=tq-i; sa=w.Pcm[i]*(1-fr)+w.Pcm[i+1]*fr; } else sa=0;
            }
            else if(ty<=2){ ph+=cf/SR; sa=(ph%1)<sweep?.5:-.5; }
            else if(ty==3){ ph+=cf/SR; sa=duty![(int)(ph%1*32)%32]*.5; }
            else { ph+=ncf/SR; sa=seq![(long)ph%seq.Length]*.5; }
            // Gain ramps linearly from 0 over the first 96 samples, or over nsm when that is
            // shorter.
            double sg=g; if(ev<96) sg*=Math.Min(96,nsm)>1?ev/(double)(Math.Min(96,nsm)-1):0;
            sa*=sg;
            int idx=off+ev; if(idx>=cm) break; mix[idx*2]+=(float)(sa*plo); mix[idx*2+1]+=(float)(sa*prt);
        }
    }

    /// <summary>
    /// Blocks are processed in order in place, so an echoed block feeds the next one; amount 127
    /// gives a factor of 0.6.
    /// </summary>
    static void Reverb(float[] x,int frames,int amt)
    {
        // simple echo: each 548-sample block adds the mono mix of the block before it
        float k=(float)(amt/127.0*0.6);
        const int dl=548;
        for(int i=dl;i<frames;i+=dl)
        for(int j=0,n=Math.Min(dl,frames-i);j<n;j++){ float e=(x[(i-dl+j)*2]+x[(i-dl+j)*2+1])/2; x[(i+j)*2]+=k*e; x[(i+j)*2+1]+=k*e; }
    }

    /// <summary>
    /// Returns null when the voice-group pointer is bad or there are no notes. With a loop, the
    /// length ends at the jump frame and LoopS is the target frame in samples; without one, it is
    /// nf frames plus 54862 samples, later cut to the last audible sample.
    /// </summary>
    public static (float[] L,int Len,int LoopS,int LoopE)? RenderSong(byte[] d,int hdr,WaveCache wc,
        int maxsec=600,CancellationToken ct=default)
    {
        var seq=Sequence(d,hdr,maxsec,ct);
        int nf=seq.NFrames;
        if(M4a.Rp(d,hdr+4) is not int vg || seq.Notes.Count==0) return null;
        int loopF=seq.Loop is {} lp?lp.Frame:0;
        int nsm=loopF==0?(int)(nf*SPF)+54862:(int)(loopF*SPF);
        int tail=nsm+49376+1024;    // room for the 90-frame release tail
        var pcm=new float[tail*2];
        // Arrays hold nf+1 frames, matching the nfTotal-1 clamp in NotePcm.
        foreach(var t in seq.Trk) t.Ctl=t.Tl.Select(l=>Step(l,nf+1)).ToArray();
        // When a loop exists, notes starting at or after its end frame are skipped.
        foreach(var n in seq.Notes){ ct.ThrowIfCancellationRequested(); if(loopF<=0 || n.Start<loopF) NotePcm(d,vg,n,seq.Trk[n.Track],nf+1,wc,loopF,pcm); }
        // Bit 7 of header byte 3 enables the echo, and the low seven bits set its amount.
        int flags=d[hdr+3];
        if((flags&128)!=0) Reverb(pcm,tail,flags&127);
        // without a loop, the length runs to the last audible sample
        if(seq.Loop is {} jl) return (pcm,nsm,(int)(jl.Pc*SPF),nsm);
        // The last stereo frame with either channel above 1e-4 marks the end.
        int end=0; for(int i=tail-1;i>=0;i--) if(Math.Max(Math.Abs(pcm[2*i]),Math.Abs(pcm[2*i+1]))>1e-4f){ end=i+1; break; }
        return (pcm,Math.Max(end,1),-1,-1);
    }
}
