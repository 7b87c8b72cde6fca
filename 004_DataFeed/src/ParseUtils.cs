using System;
using System.Globalization;

namespace DataFeed
{
  internal class ParseUtils
  {
    /// <summary>
    /// Convert string to datetime.(format:yyyyMMddHHmmss)
    /// </summary>
    /// <param name="_str">(string) datetime string.(format:yyyyMMddHHmmss)</param>
    /// <returns>(System.DateTime) new DateTime object.</returns>
    public static DateTime Todatetime(string _str)
    {
      IFormatProvider providerTW = new CultureInfo("zh-TW", true);
      return DateTime.ParseExact(_str, "yyyyMMddHHmmss", providerTW);
    }
    /// <summary>
    /// Convert string to integer.
    /// </summary>
    /// <param name="_str"> string.</param>
    /// <returns> integer.</returns>
    public static int Toint(string _str)
    {
      int pValue;
      // TryParse leaves 0 on failure, so bad or empty input is indistinguishable from a real zero.
      int.TryParse(_str, out pValue);
      return pValue;
    }
    /// <summary>
    /// Convert string to short.
    /// </summary>
    /// <param name="_str"> string. </param>
    /// <returns> short. </returns>
    public static short Toshort(string _str)
    {
      short pValue;
      short.TryParse(_str, out pValue);
      return pValue;
    }
    /// <summary>
    /// Convert string to Double.
    /// </summary>
    /// <param name="_str"> string. </param>
    /// <returns> double. </returns>
    public static double Todouble(string _str)
    {
      double pValue;
      double.TryParse(_str, out pValue);
      return pValue;
    }
    /// <summary>
    /// Convert string to float.
    /// </summary>
    /// <param name="_str"> string. </param>
    /// <returns> float. </returns>
    public static float Tofloat(string _str)
    {
      float pValue;
      float.TryParse(_str, out pValue);
      return pValue;
    }
    /// <summary>
    /// Convert string to price of integer + float part.
    /// </summary>
    /// <param name="_str"> price of string </param>
    /// <param name="_tpp"> Tick price prcision default value. </param>
    /// <param name="_tpplength"> Tick price prcision default length. </param>
    /// <param name="_isfromserver"> Is server conversion price factor. </param>
    /// <returns> price value double. </returns>
    public static double ExtractPrice(string _str, double _tpp, int _tpplength, bool _isfromserver)
    {
      // With a tick size of 1 the text is read as a plain decimal.
      if (_tpp == 1)
        return Todouble(_str);
      else
      {
        string[] _tmpSplit;
        _tmpSplit = _str.Split('.');
        // The fraction digits are right-padded to the precision length and scaled by the tick
        // size, e.g. "12.5", 0.01, length 2 gives 12 + 50 * 0.01 = 12.5; a negative price takes
        // the fraction with its sign, e.g. "-12.5" gives -(12 + 0.5) = -12.5.
        if (_tmpSplit.Length > 1 & _isfromserver)
          return (_tmpSplit[0].StartsWith("-") ? -1 : 1) * (Toint(_tmpSplit[0].TrimStart('-')) + Toint(_tmpSplit[1].ToString().PadRight(_tpplength, '0')) * _tpp);
        else
          return Todouble(_str);
      }
    }
    /// <summary>
    /// Convert string to price of integer + float part with auto factor with length.
    /// </summary>
    /// <param name="_str"> price string </param>
    /// <param name="_tpp"> Tick price prcision default value. </param>
    /// <param name="_tpplength"> Tick price prcision default length. </param>
    /// <returns>  price value double. </returns>
    public static double ExtractPrice(string _str, double _tpp, int _tpplength)
    {
      return ParseUtils.ExtractPrice(_str, _tpp, _tpplength, true);
    }
    /// <summary>
    /// Convert price scale code to double.
    /// </summary>
    /// <param name="_code"></param>
    /// <returns></returns>
    public static double PriceScaleCodes2Double(TSSupport.DataFeeds.PriceScaleCodes _code)
    {
      switch (_code)
      {
        // A through E map to powers of ten down to 1; F to Y map to 0, and any other code to 1.
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_A: return 10000;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_B: return 1000;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_C: return 100;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_D: return 10;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_E: return 1;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_F: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_G: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_H: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_I: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_J: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_K: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_L: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_M: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_N: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_O: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_P: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_Q: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_R: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_S: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_T: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_U: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_V: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_W: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_X: return 0;
        case TSSupport.DataFeeds.PriceScaleCodes.BASECODE_Y: return 0;
        default: return 1;
      }
    }

    ///<summary>將單位碼轉換成商品壓碼資料</summary>
    ///<returns>商品壓碼資料</returns>
    ///<param name="Denominator">單位碼</param>
    ///<seealso cref="DenominatorToPriceScaleCode"/>
    public static TSSupport.DataFeeds.PriceScaleCodes DenominatorToPriceScaleCode(int Denominator)
    {
      // Denominators not listed fall back to BASECODE_E, the same as 1.
      switch (Denominator)
      {
        case 1: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_E;
        case 2: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_F;
        case 4: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_G;
        case 8: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_H;
        case 10: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_I;
        case 16: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_J;
        case 32: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_K;
        case 64: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_L;
        case 100: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_M;
        case 1000: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_N;
        case 10000: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_O;
        case 100000: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_P;
        case 128: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_Q;
        case 256: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_R;
        case 1000000: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_W;
        case 10000000: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_Z;
        case 100000000: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_a;
        default: return TSSupport.DataFeeds.PriceScaleCodes.BASECODE_E;
      }
    }
    /// <summary>
    /// Yymm of x.z to yymm of yy.
    /// </summary>
    /// <param name="_value"> x.z string format </param>
    /// <returns> yy.m string format </returns>
    public static string yymm2xyy(string _value)
    {
      // Expects yymm text, e.g. "2403" gives "H24"; shorter than two characters throws.
      switch (_value.Substring(2))
      {
        case "01": return string.Format("{0}{1}", "F", _value.Substring(0, 2));
        case "02": return string.Format("{0}{1}", "G", _value.Substring(0, 2));
        case "03": return string.Format("{0}{1}", "H", _value.Substring(0, 2));
        case "04": return string.Format("{0}{1}", "J", _value.Substring(0, 2));
        case "05": return string.Format("{0}{1}", "K", _value.Substring(0, 2));
        case "06": return string.Format("{0}{1}", "M", _value.Substring(0, 2));
        case "07": return string.Format("{0}{1}", "N", _value.Substring(0, 2));
        case "08": return string.Format("{0}{1}", "Q", _value.Substring(0, 2));
        case "09": return string.Format("{0}{1}", "U", _value.Substring(0, 2));
        case "10": return string.Format("{0}{1}", "V", _value.Substring(0, 2));
        case "11": return string.Format("{0}{1}", "X", _value.Substring(0, 2));
        case "12": return string.Format("{0}{1}", "Z", _value.Substring(0, 2));
        default: return _value;
      }
    }
    /// <summary>
    /// yymm of yy.m to yymm of x.z
    /// </summary>
    /// <param name="_value"> yy.m string format </param>
    /// <returns> x.z string format </returns>
    public static string xyy2yymm(string _value)
    {
      if (_value.Length > 2)
      {
        // Expects a month letter plus two year digits, e.g. "H24" gives "2403"; unknown letters
        // return the input.
        switch (_value.Substring(0, 1))
        {
          case "F": return string.Format("{1}{0}", "01", _value.Substring(1, 2));
          case "G": return string.Format("{1}{0}", "02", _value.Substring(1, 2));
          case "H": return string.Format("{1}{0}", "03", _value.Substring(1, 2));
          case "J": return string.Format("{1}{0}", "04", _value.Substring(1, 2));
          case "K": return string.Format("{1}{0}", "05", _value.Substring(1, 2));
          case "M": return string.Format("{1}{0}", "06", _value.Substring(1, 2));
          case "N": return string.Format("{1}{0}", "07", _value.Substring(1, 2));
          case "Q": return string.Format("{1}{0}", "08", _value.Substring(1, 2));
          case "U": return string.Format("{1}{0}", "09", _value.Substring(1, 2));
          case "V": return string.Format("{1}{0}", "10", _value.Substring(1, 2));
          case "X": return string.Format("{1}{0}", "11", _value.Substring(1, 2));
          case "Z": return string.Format("{1}{0}", "12", _value.Substring(1, 2));
          default: return _value;
        }
      }
      else
        return _value;
    }
  }
}
