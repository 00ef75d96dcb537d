/*
 * Splits images into numbered UDP-sized packets and puts them back together, checks that JPEG data
 * is a small image, and converts audio samples to and from 8-bit mu-law. Each image packet has a
 * 32-byte header: a fixed marker, the round's GUID bytes, the sequence number, the chunk index and
 * count, and the total length, followed by up to Chunk bytes. ImageReceiver accepts only the
 * header that Image writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace ZALDEDEX.ScoreRace.Core {
 public static class MediaPackets {
  public const int Chunk=1100,MaximumImage=65536;
  /// <summary>
  /// Data that is empty or longer than MaximumImage yields nothing. For example, 2500 bytes make
  /// three packets carrying 1100, 1100 and 300 bytes.
  /// </summary>
  public static IEnumerable<byte[]>Image(string round,int sequence,byte[]data){if(data.Length<1||data.Length>MaximumImage)yield break;var count=(data.Length+Chunk-1)/Chunk;
   for(var i=0;i<count;i++){using var output=new MemoryStream();using(var writer=new BinaryWriter(output)){writer.Write(0x53525638);writer.Write(new Guid(round).ToByteArray());writer.Write(sequence);writer.Write((ushort)i);writer.Write((ushort)count);writer.Write(data.Length);writer.Write(data,i*Chunk,Math.Min(Chunk,data.Length-i*Chunk));}yield return output.ToArray();}}
  /// <summary>
  /// Walks the marker segments after the start marker, reading each length as big-endian and
  /// skipping standalone markers. It returns true only if a frame header (C0, C1 or C2) appears
  /// before end-of-image or start-of-scan and gives a width from 1 to 640 and a height from 1 to
  /// 360.
  /// </summary>
  public static bool SafeJpeg(byte[]data){if(data.Length<4||data[0]!=0xff||data[1]!=0xd8)return false;var p=2;while(p+4<data.Length){if(data[p++]!=0xff)return false;int marker=data[p++];while(marker==0xff&&p<data.Length)marker=data[p++];if(marker==0xd9||marker==0xda)return false;if(marker==1||(marker>=0xd0&&marker<=0xd7))continue;if(p+2>data.Length)return false;int length=(data[p]<<8)|data[p+1];if(length<2||p+length>data.Length)return false;if(marker==0xc0||marker==0xc1||marker==0xc2){if(length<8)return false;int height=(data[p+3]<<8)|data[p+4],width=(data[p+5]<<8)|data[p+6];return width>0&&height>0&&width<=640&&height<=360;}p+=length;}return false;}
  /// <summary>
  /// Clamps to -1 to 1, treats non-finite input as 0, adds bias 132 and clips at 32635 before
  /// taking exponent and mantissa. The result is bit-inverted, so silence (0) encodes as 0xFF.
  /// </summary>
  public static byte MuLaw(float input){if(!Rules.Finite(input))input=0;int sample=(int)(Math.Max(-1f,Math.Min(1f,input))*32767);int sign=sample<0?0x80:0;sample=(Math.Min(32635,Math.Abs(sample))+132);int exponent=7,mask=0x4000;while((sample&mask)==0&&exponent>0){exponent--;mask>>=1;}int mantissa=(sample>>(exponent+3))&0x0f;return(byte)~(sign|(exponent<<4)|mantissa);}
  /// <summary>
  /// Undoes the inversion and the bias, so 0xFF decodes back to 0, and scales by 32768.
  /// </summary>
  public static float MuLaw(byte input){input=(byte)~input;int exponent=(input>>4)&7,mantissa=input&15,sample=((mantissa<<3)+132)<<exponent;sample-=132;return((input&0x80)!=0?-sample:sample)/32768f;}
  /// <summary>
  /// Keeps the parts of one image sequence at a time, together with its length and the time its
  /// first packet arrived.
  /// </summary>
  public sealed class ImageReceiver{private int sequence=-1,length,received;private byte[][]parts=Array.Empty<byte[]>();private double created;public void Clear(){sequence=-1;parts=Array.Empty<byte[]>();received=length=0;}
   /// <summary>
   /// The round is compared with the GUID's 32-digit "N" form. Older sequences are dropped, and a
   /// newer one discards partial data. A packet is rejected if its count or total disagrees with
   /// the sequence, if its index was already received, or if it arrives more than 2 time units
   /// after the sequence started. The full image is returned only when the last missing part
   /// arrives.
   /// </summary>
   public byte[]Accept(string round,byte[]packet,double now){if(packet.Length<33||packet.Length>Chunk+32)return null;using var reader=new BinaryReader(new MemoryStream(packet));if(reader.ReadInt32()!=0x53525638||new Guid(reader.ReadBytes(16)).ToString("N")!=round)return null;var packetSequence=reader.ReadInt32();var index=reader.ReadUInt16();var count=reader.ReadUInt16();var total=reader.ReadInt32();if(packetSequence<0||total<1||total>MaximumImage||count!=(total+Chunk-1)/Chunk||index>=count||packet.Length-32!=Math.Min(Chunk,total-index*Chunk))return null;if(packetSequence<sequence)return null;if(packetSequence>sequence){sequence=packetSequence;length=total;parts=new byte[count][];received=0;created=now;}if(parts.Length!=count||total!=length||parts[index]!=null||now-created>2)return null;parts[index]=reader.ReadBytes(packet.Length-32);received++;if(received!=count)return null;var result=new byte[total];for(var i=0;i<count;i++)Buffer.BlockCopy(parts[i],0,result,i*Chunk,parts[i].Length);return result;}}
 }
}
