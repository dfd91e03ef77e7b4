/*
 * Renders the logo with GDI+ at any pixel size from one fixed 256-unit drawing and builds outputs
 * from it. Draw produces the bitmap that the other two members use. TrayIcon wraps a 32-pixel tray
 * variant as an Icon. Export writes PNG-compressed frames into a hand-built ICO container, then
 * writes two standalone PNGs.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace RalveTix {
    internal static class Branding {
        public const string Version = "1.5.1";
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr h);
        /// <summary>
        /// All coordinates are in 256-unit space scaled by size/256, so size 32 gives scale 0.125
        /// and the 18-unit stroke is about 2.25 px. Tray mode skips the black tile and thickens the
        /// stroke to 23 so the mark stays legible when small.
        /// </summary>
        public static Bitmap Draw(int size,bool tray){Bitmap b=new Bitmap(size,size,PixelFormat.Format32bppArgb);using(var g=Graphics.FromImage(b)){g.SmoothingMode=SmoothingMode.AntiAlias;g.PixelOffsetMode=PixelOffsetMode.HighQuality;g.Clear(Color.Transparent);float s=size/256f;g.ScaleTransform(s,s);if(!tray){using(var path=new GraphicsPath()){path.AddArc(0,0,100,100,180,90);path.AddArc(156,0,100,100,270,90);path.AddArc(156,156,100,100,0,90);path.AddArc(0,156,100,100,90,90);path.CloseFigure();g.FillPath(Brushes.Black,path);}}using(var pen=new Pen(Color.FromArgb(245,245,247),tray?23:18)){pen.StartCap=LineCap.Round;pen.EndCap=LineCap.Round;pen.LineJoin=LineJoin.Round;using(var m=new GraphicsPath()){m.AddLine(66,190,66,102);m.AddBezier(66,102,66,77,81,69,104,69);m.AddLine(104,69,156,69);m.AddBezier(156,69,181,69,191,82,191,105);m.AddLine(191,105,191,190);g.DrawPath(pen,m);}g.DrawLine(pen,67,131,108,131);}using(var dot=new SolidBrush(Color.FromArgb(166,255,0)))g.FillEllipse(dot,192,47,24,24);}return b;}
        /// <summary>
        /// GetHicon allocates an unmanaged handle that must be freed with DestroyIcon, so the Icon
        /// is cloned first to outlive that handle.
        /// </summary>
        public static Icon TrayIcon(){using(var b=Draw(32,true)){IntPtr h=b.GetHicon();try{return (Icon)Icon.FromHandle(h).Clone();}finally{DestroyIcon(h);}}}
        /// <summary>
        /// The ICO header is reserved 0, type 1 and the image count, followed by one 16-byte entry
        /// per size. A width or height byte of 0 means 256. With seven sizes, the first image
        /// starts at offset 6+16*7=118.
        /// </summary>
        public static void Export(string folder){Directory.CreateDirectory(folder);int[] sizes={16,24,32,48,64,128,256};var parts=new List<byte[]>();foreach(int s in sizes){using(var b=Draw(s,false))using(var ms=new MemoryStream()){b.Save(ms,ImageFormat.Png);parts.Add(ms.ToArray());}}using(var fs=File.Create(Path.Combine(folder,"RalveTix.ico"))){using(var bw=new BinaryWriter(fs)){bw.Write((ushort)0);bw.Write((ushort)1);bw.Write((ushort)sizes.Length);int offset=6+16*sizes.Length;for(int i=0;i<sizes.Length;i++){bw.Write((byte)(sizes[i]==256?0:sizes[i]));bw.Write((byte)(sizes[i]==256?0:sizes[i]));bw.Write((byte)0);bw.Write((byte)0);bw.Write((ushort)1);bw.Write((ushort)32);bw.Write(parts[i].Length);bw.Write(offset);offset+=parts[i].Length;}foreach(var p in parts)bw.Write(p);}}using(var b=Draw(512,false))b.Save(Path.Combine(folder,"ralvetix-icon.png"),ImageFormat.Png);using(var b=Draw(128,true))b.Save(Path.Combine(folder,"ralvetix-tray.png"),ImageFormat.Png);}
    }
    internal static class BrandingTool {
        /// <summary>
        /// With no argument, output goes to "assets" relative to the working directory.
        /// </summary>
        public static void Main(string[] args) => Branding.Export(args.Length>0?args[0]:"assets");
    }
}
