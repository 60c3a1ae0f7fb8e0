/*
 * Draws one mark in a fixed 48-by-48 unit box and reuses that drawing for an on-screen element, a
 * multi-size icon file and two installer bitmaps. Each caller pushes its own scale or offset
 * before calling DrawMark and pops it afterwards, so the mark's coordinates never change.
 * WriteIcon renders every size to PNG bytes in memory first, because the icon directory needs each
 * image's length and offset before any image data is written. WriteInstallerArtwork renders a
 * banner and a dialog image at 96 DPI and saves both as 24-bit BMP files.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZALDEREN.Translator.Design;

public sealed class ProductMark:FrameworkElement
{
 protected override void OnRender(DrawingContext dc)
 {
  // The shorter side sets the scale so the mark stays square; for a 96 by 64 element the scale is
  // 64/48, about 1.33, and the mark sits at the top-left rather than centred.
  var scale=Math.Min(ActualWidth,ActualHeight)/48;
  dc.PushTransform(new ScaleTransform(scale,scale));
  ProductArtwork.DrawMark(dc);
  dc.Pop();
 }
}

public static class ProductArtwork
{
 public static void DrawMark(DrawingContext dc)
 {
  // The background fills the whole 48-unit box with corner radius 12, so every other path is
  // placed inside 0 to 48.
  dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromRgb(75,88,225),Color.FromRgb(117,130,255),45),null,new Rect(0,0,48,48),12,12);
  var corners=new Pen(Brushes.White,2.4){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round};
  // Four separate L-shaped corner brackets, each started by its own M so the strokes are not
  // joined.
  dc.DrawGeometry(null,corners,Geometry.Parse("M11,19 L11,11 19,11 M29,11 L37,11 37,19 M37,29 L37,37 29,37 M19,37 L11,37 11,29"));
  dc.DrawGeometry(null,new Pen(Brushes.White,2.1){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round},Geometry.Parse("M17,28 L22,18 27,28 M19,24 L25,24"));
  dc.DrawGeometry(null,new Pen(new SolidColorBrush(Color.FromRgb(208,239,255)),1.9){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},Geometry.Parse("M27,30 L33,30 M31,28 L33,30 31,32"));
 }
 public static void WriteIcon(string path)
 {
  var sizes=new[]{16,24,32,48,64,128,256};
  var images=new byte[sizes.Length][];
  for(int item=0;item<sizes.Length;item++)
  {
   var visual=new DrawingVisual();
   // Dividing by 48.0 keeps the scale fractional; an integer 16/48 would give 0 and an empty
   // image.
   using(var dc=visual.RenderOpen()){dc.PushTransform(new ScaleTransform(sizes[item]/48.0,sizes[item]/48.0));DrawMark(dc);dc.Pop();}
   // At 96 DPI one drawing unit is one pixel, so a 16-pixel bitmap holds the mark scaled to
   // exactly 16 units.
   var rendered=new RenderTargetBitmap(sizes[item],sizes[item],96,96,PixelFormats.Pbgra32);
   rendered.Render(visual);
   var encoder=new PngBitmapEncoder();
   encoder.Frames.Add(BitmapFrame.Create(rendered));
   using var stream=new MemoryStream();
   encoder.Save(stream);
   images[item]=stream.ToArray();
  }
  Directory.CreateDirectory(Path.GetDirectoryName(path)!);
  using var file=new BinaryWriter(File.Create(path));
  // Icon header: reserved 0, type 1 for an icon, then the image count.
  file.Write((ushort)0);file.Write((ushort)1);file.Write((ushort)sizes.Length);
  // Image data starts after the 6-byte header and one 16-byte entry per size; with 7 sizes the
  // first image is at 6+112=118.
  int offset=6+16*sizes.Length;
  for(int item=0;item<sizes.Length;item++)
  {
   // Width and height are single bytes, so 256 cannot fit and is written as 0, as the icon format
   // requires; colour count and reserved stay 0.
   file.Write((byte)(sizes[item]==256?0:sizes[item]));file.Write((byte)(sizes[item]==256?0:sizes[item]));file.Write((byte)0);file.Write((byte)0);
   // One plane, 32 bits per pixel, then the PNG byte length and its offset; the offset runs on, so
   // the second image starts at 118 plus the first length.
   file.Write((ushort)1);file.Write((ushort)32);file.Write(images[item].Length);file.Write(offset);
   offset+=images[item].Length;
  }
  // Images go out in the same order as their entries so the offsets written above point at the
  // right bytes.
  foreach(var image in images)file.Write(image);
 }
 public static void WriteInstallerArtwork(string directory)
 {
  Directory.CreateDirectory(directory);
  foreach(bool banner in new[]{true,false})
  {
   // Both images are 493 wide; the banner is 58 high and the dialog 312.
   int width=493,height=banner?58:312;
   var visual=new DrawingVisual();
   using(var dc=visual.RenderOpen())
   {
    dc.DrawRectangle(Brushes.White,null,new Rect(0,0,width,height));
    if(banner){
     // At 0.75 the mark is 36 units square, placed from x 444 to 480 and y 11 to 47, inside the
     // 58-unit banner; the two pops undo scale then offset.
     dc.PushTransform(new TranslateTransform(444,11));dc.PushTransform(new ScaleTransform(.75,.75));DrawMark(dc);dc.Pop();dc.Pop();
    }else{
     // A 164-wide gradient panel down the left side holds the mark and text; the rest stays white.
     dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(41,55,113),Color.FromRgb(83,99,217),90),null,new Rect(0,0,164,height));
     dc.PushTransform(new TranslateTransform(28,37));DrawMark(dc);dc.Pop();
     var title=new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,FontWeights.SemiBold,FontStretches.Normal);
     // A pixels-per-dip of 1 matches the 96 DPI bitmap the text is rendered into.
     dc.DrawText(new FormattedText("Screen\nTranslator",System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,title,21,Brushes.White,1),new Point(23,116));
     dc.DrawText(new FormattedText("Your screen.\nYour language.",System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),12,new SolidColorBrush(Color.FromRgb(205,216,255)),1),new Point(24,190));
     dc.DrawText(new FormattedText("by Brightfold Studio",System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),9,new SolidColorBrush(Color.FromRgb(190,203,248)),1),new Point(24,278));
    }
   }
   var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);
   // Conversion to Bgr24 drops alpha; the white rectangle drawn first fills every pixel, so
   // nothing depends on transparency.
   var bgr=new FormatConvertedBitmap(bitmap,PixelFormats.Bgr24,null,0);
   var encoder=new BmpBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bgr));
   using var file=File.Create(Path.Combine(directory,banner?"InstallerBanner.bmp":"InstallerDialog.bmp"));encoder.Save(file);
  }
 }
}
