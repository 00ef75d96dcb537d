/*
 * Produces lowercase hex SHA-256 digests of text, raw bytes, a file's contents or a list of
 * fields, plus a non-negative integer seed taken from a text's digest.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
namespace ZALDEDEX.ScoreRace.Core {
 public static class Hash {
  public static string Text(string text)=>Bytes(Encoding.UTF8.GetBytes(text));
  public static string Bytes(byte[]bytes){using var sha=SHA256.Create();return Hex(sha.ComputeHash(bytes));}
  public static string File(string path){using var sha=SHA256.Create();using var stream=System.IO.File.OpenRead(path);return Hex(sha.ComputeHash(stream));}
  /// <summary>
  /// Each field is written as its UTF-8 byte length followed by its bytes, so ["ab","c"] and
  /// ["a","bc"] hash differently even though their concatenations match.
  /// </summary>
  public static string Fields(System.Collections.Generic.IEnumerable<string>fields){using var stream=new MemoryStream();using(var writer=new BinaryWriter(stream,Encoding.UTF8,true))foreach(var field in fields){var data=Encoding.UTF8.GetBytes(field);writer.Write(data.Length);writer.Write(data);}return Bytes(stream.ToArray());}
  private static string Hex(byte[]bytes)=>string.Concat(bytes.Select(x=>x.ToString("x2",System.Globalization.CultureInfo.InvariantCulture)));
  /// <summary>
  /// Reads the first four digest bytes as a little-endian integer and clears the sign bit, so the
  /// same text always gives the same seed from 0 to int.MaxValue.
  /// </summary>
  public static int Seed(string text){using var sha=SHA256.Create();var digest=sha.ComputeHash(Encoding.UTF8.GetBytes(text));return(digest[0]|digest[1]<<8|digest[2]<<16|digest[3]<<24)&int.MaxValue;}
 }
}
