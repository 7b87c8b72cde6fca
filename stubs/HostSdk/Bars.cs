// Stands in for the trading platform's data-feed SDK: the packed tick/bar records and their packer.
// Pack format (this stand-in's own, little-endian System.IO.BinaryWriter): Int32 count, then per record
//   STick2:  Int64 Ticks, Double Price, UInt32 Volume, Int32 Status
//   SBar2:   Int64 Ticks, Double Open, High, Low, Close, UInt32 UpTicks, UpVolume, UnchangedTicks,
//            UnchangedVolume, DownTicks, DownVolume, TotalTicks, TotalVolume, Int32 Status
//   SBarEx2: as SBar2, then Single OpenInterest
// Ticks are DateTime ticks of the record's UTC time.
using System;
using System.IO;

namespace TSSupport.DataFeeds
{
    public struct STick2
    {
        public long Ticks;
        public double Price;
        public uint Volume;
        public int Status;

        public DateTime AsDateTime { get { return new DateTime(Ticks); } }
    }

    public struct SBar2
    {
        public long Ticks;
        public double Open, High, Low, Close;
        public uint UpTicks, UpVolume, UnchangedTicks, UnchangedVolume, DownTicks, DownVolume, TotalTicks, TotalVolume;
        public int Status;

        public DateTime AsDateTime { get { return new DateTime(Ticks); } }
        public void CalcTotalTicks() { TotalTicks = UpTicks + UnchangedTicks + DownTicks; }
        public void CalcTotalVolume() { TotalVolume = UpVolume + UnchangedVolume + DownVolume; }
    }

    public struct SBarEx2
    {
        public long Ticks;
        public double Open, High, Low, Close;
        public uint UpTicks, UpVolume, UnchangedTicks, UnchangedVolume, DownTicks, DownVolume, TotalTicks, TotalVolume;
        public float OpenInterest;
        public int Status;

        public DateTime AsDateTime { get { return new DateTime(Ticks); } }
        public void CalcTotalTicks() { TotalTicks = UpTicks + UnchangedTicks + DownTicks; }
        public void CalcTotalVolume() { TotalVolume = UpVolume + UnchangedVolume + DownVolume; }
    }

    public static class BarsPack
    {
        public static byte[] Bars2Bytes(STick2[] ticks)
        {
            return Pack(ticks.Length, w =>
            {
                foreach (STick2 t in ticks)
                {
                    w.Write(t.Ticks); w.Write(t.Price); w.Write(t.Volume); w.Write(t.Status);
                }
            });
        }

        public static byte[] Bars2Bytes(SBar2[] bars)
        {
            return Pack(bars.Length, w =>
            {
                foreach (SBar2 b in bars)
                {
                    WriteBar(w, b.Ticks, b.Open, b.High, b.Low, b.Close, b.UpTicks, b.UpVolume, b.UnchangedTicks,
                        b.UnchangedVolume, b.DownTicks, b.DownVolume, b.TotalTicks, b.TotalVolume, b.Status);
                }
            });
        }

        public static byte[] Bars2Bytes(SBarEx2[] bars)
        {
            return Pack(bars.Length, w =>
            {
                foreach (SBarEx2 b in bars)
                {
                    WriteBar(w, b.Ticks, b.Open, b.High, b.Low, b.Close, b.UpTicks, b.UpVolume, b.UnchangedTicks,
                        b.UnchangedVolume, b.DownTicks, b.DownVolume, b.TotalTicks, b.TotalVolume, b.Status);
                    w.Write(b.OpenInterest);
                }
            });
        }

        public static STick2[] Bytes2Ticks(byte[] data)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            STick2[] ticks = new STick2[r.ReadInt32()];
            for (int i = 0; i < ticks.Length; i++)
            {
                ticks[i].Ticks = r.ReadInt64(); ticks[i].Price = r.ReadDouble(); ticks[i].Volume = r.ReadUInt32(); ticks[i].Status = r.ReadInt32();
            }
            return ticks;
        }

        /// <summary>Unpacks SBar2 records; with ex = true SBarEx2 records, whose OpenInterest is returned in openInterest.</summary>
        public static SBar2[] Bytes2Bars(byte[] data, bool ex, out float[] openInterest)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            SBar2[] bars = new SBar2[r.ReadInt32()];
            openInterest = new float[bars.Length];
            for (int i = 0; i < bars.Length; i++)
            {
                bars[i].Ticks = r.ReadInt64();
                bars[i].Open = r.ReadDouble(); bars[i].High = r.ReadDouble(); bars[i].Low = r.ReadDouble(); bars[i].Close = r.ReadDouble();
                bars[i].UpTicks = r.ReadUInt32(); bars[i].UpVolume = r.ReadUInt32();
                bars[i].UnchangedTicks = r.ReadUInt32(); bars[i].UnchangedVolume = r.ReadUInt32();
                bars[i].DownTicks = r.ReadUInt32(); bars[i].DownVolume = r.ReadUInt32();
                bars[i].TotalTicks = r.ReadUInt32(); bars[i].TotalVolume = r.ReadUInt32();
                bars[i].Status = r.ReadInt32();
                if (ex)
                    openInterest[i] = r.ReadSingle();
            }
            return bars;
        }

        static void WriteBar(BinaryWriter w, long ticks, double o, double h, double l, double c, uint ut, uint uv,
            uint nt, uint nv, uint dt, uint dv, uint tt, uint tv, int status)
        {
            w.Write(ticks); w.Write(o); w.Write(h); w.Write(l); w.Write(c);
            w.Write(ut); w.Write(uv); w.Write(nt); w.Write(nv); w.Write(dt); w.Write(dv); w.Write(tt); w.Write(tv);
            w.Write(status);
        }

        static byte[] Pack(int count, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(count);
            body(w);
            w.Flush();
            return ms.ToArray();
        }
    }
}
