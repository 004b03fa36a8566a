/*
 * Compresses data with GZip and restores it. The string methods wrap the byte methods: UTF-8 text
 * goes to gzip bytes and then to Base64, and back again. Any exception inside the byte methods is
 * rethrown as a plain Exception that carries only the original message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

public class Compress
{
    /// <summary>
    ///     字符串压缩
    /// </summary>
    /// <param name="str">要压缩的字符串</param>
    /// <returns>压缩后的字符串(base64编码)</returns>
    public static string CompressString(string str)
    {
        // The text is encoded as UTF-8 before compressing, so DecompressString must decode with
        // UTF-8 to get the same string back. The Base64 result is plain ASCII text.
        return Convert.ToBase64String(CompressData(Encoding.UTF8.GetBytes(str)));
    }

    /// <summary>
    ///     字符串解压缩
    /// </summary>
    /// <param name="str">压缩后的字符串(base64编码)</param>
    /// <returns>返回解压后的字符串</returns>
    public static string DecompressString(string str)
    {
        // FromBase64String throws FormatException on text that isn't Base64, before any
        // decompression starts.
        var bytes = Decompress(Convert.FromBase64String(str));
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    ///     压缩
    /// </summary>
    /// <param name="data">待压缩的数据</param>
    /// <returns>压缩后的数据</returns>
    public static byte[] CompressData(byte[] data)
    {
        try
        {
            //创建内存流，该内存用来接收压缩后的数据
            var ms = new MemoryStream();
            //创建压缩对象
            var compressedzipStream = new GZipStream(ms, CompressionMode.Compress, true);
            //压缩
            compressedzipStream.Write(data, 0, data.Length);
            // Closing the GZipStream writes its last block and trailer. Because leaveOpen=true
            // keeps ms usable, ms must only be read after this close, or the gzip data would be
            // cut short.
            compressedzipStream.Close();
            var ret = new byte[ms.Length];
            ms.Position = 0;
            // ms.Length is the exact compressed size, and the whole stream is copied out starting
            // from position 0.
            ms.Read(ret, 0, ret.Length);
            ms.Close();
            return ret;
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }

    /// <summary>
    ///     解压缩
    /// </summary>
    /// <param name="data">待解压的数据</param>
    /// <returns>解压后的数据</returns>
    public static byte[] Decompress(byte[] data)
    {
        try
        {
            var ms = new MemoryStream(data);
            var compressedzipStream = new GZipStream(ms, CompressionMode.Decompress, true);
            var outBuffer = new MemoryStream();
            
            // The decompressed size isn't known ahead of time, so output is read in 4096-byte
            // blocks until Read returns 0.
            var block = new byte[4096];
            while (true)
            {
                var bytesRead = compressedzipStream.Read(block, 0, block.Length);
                if (bytesRead <= 0)
                    break;
                outBuffer.Write(block, 0, bytesRead);
            }
            
            compressedzipStream.Close();
            ms.Close();
            outBuffer.Position = 0;
            block = outBuffer.ToArray();
            outBuffer.Close();
            return  block;
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
    }
}
