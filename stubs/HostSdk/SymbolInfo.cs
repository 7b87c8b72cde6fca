// Stands in for the trading platform's data-feed SDK: the symbol record of a symbol lookup and its packer.
// Pack format (this stand-in's own, System.IO.BinaryWriter, strings as BinaryWriter strings, null as ""):
//   Int32 count, then per symbol: String Name, Int32 Category, String Root, String Description, String Exchange,
//   Int64 Expiration (DateTime ticks), Double StrikePrice, String OptionType, String Currency, Int32 PriceScale,
//   Double PointValue, Double MinMovement
using System;
using System.IO;

namespace TSSupport.DataFeeds
{
    public class SymbolInfo
    {
        public string Name, Root, Description, Exchange, OptionType, Currency;
        public SymbolCategory Category;
        public DateTime Expiration;
        public double StrikePrice, PointValue, MinMovement;
        public PriceScaleCodes PriceScale;
    }

    public static class SymbolInfoPack
    {
        public static SymbolInfo CreateSymbolInfo(string name, SymbolCategory category, string root, string description, string exchange,
            DateTime expiration, double strikePrice, string optionType, string currency, PriceScaleCodes priceScale, double pointValue, double minMovement)
        {
            return new SymbolInfo
            {
                Name = name, Category = category, Root = root, Description = description, Exchange = exchange, Expiration = expiration,
                StrikePrice = strikePrice, OptionType = optionType, Currency = currency, PriceScale = priceScale,
                PointValue = pointValue, MinMovement = minMovement
            };
        }

        public static SymbolInfo CreateSymbolInfo(string name, SymbolCategory category, string root, string description, string exchange,
            DateTime expiration, string currency, PriceScaleCodes priceScale, double pointValue, double minMovement)
        {
            return CreateSymbolInfo(name, category, root, description, exchange, expiration, 0, null, currency, priceScale, pointValue, minMovement);
        }

        public static byte[] SymbolInfo2Bytes(SymbolInfo[] infos)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(infos.Length);
            foreach (SymbolInfo s in infos)
            {
                w.Write(s.Name ?? ""); w.Write((int)s.Category); w.Write(s.Root ?? ""); w.Write(s.Description ?? "");
                w.Write(s.Exchange ?? ""); w.Write(s.Expiration.Ticks); w.Write(s.StrikePrice); w.Write(s.OptionType ?? "");
                w.Write(s.Currency ?? ""); w.Write((int)s.PriceScale); w.Write(s.PointValue); w.Write(s.MinMovement);
            }
            w.Flush();
            return ms.ToArray();
        }

        public static SymbolInfo[] Bytes2SymbolInfos(byte[] data)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            SymbolInfo[] infos = new SymbolInfo[r.ReadInt32()];
            for (int i = 0; i < infos.Length; i++)
            {
                infos[i] = new SymbolInfo
                {
                    Name = r.ReadString(), Category = (SymbolCategory)r.ReadInt32(), Root = r.ReadString(), Description = r.ReadString(),
                    Exchange = r.ReadString(), Expiration = new DateTime(r.ReadInt64()), StrikePrice = r.ReadDouble(), OptionType = r.ReadString(),
                    Currency = r.ReadString(), PriceScale = (PriceScaleCodes)r.ReadInt32(), PointValue = r.ReadDouble(), MinMovement = r.ReadDouble()
                };
            }
            return infos;
        }
    }

    public static class SymbolCategory2String
    {
        /// <summary>
        /// A category as the host names it: the member name with or without "eSC_" (any case), e.g. "FUTURE",
        /// or its number. Anything else gives -1, a category no symbol has.
        /// </summary>
        public static int FromString(string category)
        {
            SymbolCategory c;
            if (category != null && (Enum.TryParse(category, true, out c) || Enum.TryParse("eSC_" + category, true, out c)))
                return (int)c;
            return -1;
        }
    }
}
