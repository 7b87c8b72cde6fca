using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataFeed
{
  /// <summary>
  /// 加解密 Utility
  /// 未來要添加網路傳輸加解密請加在這
  /// </summary>
  public static class EncryptUtil
  {
    #region Methods

    /// <summary>
    /// 使用 xor 將位元陣列加解密
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="content">The content.</param>
    /// <returns></returns>
    public static byte[] XorEncrypt(byte[] key, byte[] content)
    {
      // XOR is its own inverse, so the same routine both encodes and decodes; the key repeats
      // every key.Length bytes.
      List<byte> list = new List<byte>();
      if (key != null && content != null)
      {
        for (int i = 0; i < content.Length; i++)
        {
          // An empty key makes this modulo throw DivideByZeroException; a null key or null content
          // skips the loop and returns content unchanged.
          int j = i % key.Length;
          byte kk = (byte)(content[i] ^ key[j]);
          list.Add(kk);
        }
        return list.ToArray();
      }
      // Returns the same array instance rather than a copy, so callers share it.
      return content;
    }

    /// <summary>
    /// Xor解密
    /// </summary>
    /// <param name="key"></param>
    /// <param name="content"></param>
    /// <returns></returns>
    public static byte[] XorDecrypt(byte[] key, byte[] content)
    {
      return XorEncrypt(key, content);
    }

    /// <summary>
    /// 將位元陣列轉成 string (依編碼為950)
    /// </summary>
    /// <param name="data">byte data</param>
    /// <returns>convert result string.</returns>
    static public string BytesToString(byte[] data)
    {
      string str = "";
      if (data != null)
      {
        // Code page 950 must be available to the runtime; text outside it is lost on round-trip
        // through StringToBytes.
        Encoding encode = Encoding.GetEncoding(950);
        if (encode != null)
          str = encode.GetString(data);
      }
      return str;
    }

    /// <summary>
    /// 將字串轉成位元陣列 (依編碼為950)
    /// </summary>
    /// <param name="value"> string data. </param>
    /// <returns> convert result of byte array </returns>
    static public byte[] StringToBytes(string value)
    {
      // Null input yields null, not an empty array, unlike BytesToString which yields an empty
      // string.
      byte[] bytes = null;
      if (value != null)
      {
        Encoding encode = Encoding.GetEncoding(950);
        if (encode != null)
          bytes = encode.GetBytes(value);
      }
      return bytes;
    }

    /// <summary>
    /// 使用 Xor 將內容加密後轉成 Base64 String
    /// value (內容) => Xor => Base64String
    /// </summary>
    /// <param name="value">原始內容</param>
    /// <param name="key">密錀</param>
    /// <param name="result">加密後</param>
    /// <returns>是否成功</returns>
    public static bool XorToBase64String(byte[] value, byte[] key, out string result)
    {
      result = string.Empty;
      bool isSuccess = false;
      try
      {
        // A null value passes through XorEncrypt as null and then makes ToBase64String throw,
        // which is logged and reported as false.
        byte[] xorResult = XorEncrypt(key, value);
        result = Convert.ToBase64String(xorResult);
        isSuccess = true;
      }
      catch (Exception ex)
      {
        Log.Write(ex);
      }
      return isSuccess;
    }

    #endregion Methods
  }
}
