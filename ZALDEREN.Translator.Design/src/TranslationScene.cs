/*
 * Draws a fixed illustration laid out in a 420 by 250 design space: a dark tilted card holding
 * source text, a white tilted card holding its English rendering, a pointer and a few decorations.
 * OnRender scales the whole design uniformly to fit the element and centres it. Each card is drawn
 * under its own rotation, which is popped before the next shapes so they stay upright. Text builds
 * every label with the same font family.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ZALDEREN.Translator.Design;

public sealed class TranslationScene:FrameworkElement
{
 /// <summary>
 /// Height is always 230, below the 250 design height, so with a wide element the design scales to
 /// 230/250 = 0.92; an unbounded width falls back to 400.
 /// </summary>
 protected override Size MeasureOverride(Size availableSize)=>new(double.IsInfinity(availableSize.Width)?400:availableSize.Width,230);
 protected override void OnRender(DrawingContext dc)
 {
  // With no area the scale would be 0, so nothing is drawn.
  if(ActualWidth<=0||ActualHeight<=0)return;
  const double width=420,height=250;
  // For 840 by 230 the scale is min(2, 0.92) = 0.92 and the horizontal offset is (840 - 386.4) / 2
  // = 226.8, centring the design.
  double scale=Math.Min(ActualWidth/width,ActualHeight/height);
  dc.PushTransform(new TranslateTransform((ActualWidth-width*scale)/2,(ActualHeight-height*scale)/2));
  dc.PushTransform(new ScaleTransform(scale,scale));
  dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(155,203,211,255),Color.FromArgb(0,237,240,255)),null,new Point(215,130),205,123);
  dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(229,233,255)),null,new Point(369,64),22,22);
  dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(223,239,255)),null,new Point(58,196),12,12);

  dc.PushTransform(new RotateTransform(-5,176,105));
  // A faint copy offset by 4 and 9 units, drawn first, acts as the card's shadow.
  dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(12,18,29,70)),null,new Rect(39,33,267,157),14,14);
  dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(29,40,73)),null,new Rect(35,24,267,157),14,14);
  for(int i=0;i<3;i++)dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(99,112,151)),null,new Point(52+12*i,42),2.5,2.5);
  Text(dc,"A QUICK EXAMPLE",51,61,9,Color.FromRgb(146,161,202),true);
  Text(dc,"次の旅を、もっと自由に。",51,87,19,Colors.White);
  Text(dc,"さあ、世界を見に行こう。",51,116,12,Color.FromRgb(173,187,223));
  // An outline around the two text lines marks the region being translated.
  dc.DrawRoundedRectangle(null,new Pen(new SolidColorBrush(Color.FromRgb(147,162,255)),1.4),new Rect(46,80,236,59),5,5);
  dc.Pop();

  dc.PushTransform(new RotateTransform(3,263,169));
  // The white card has the same offset-shadow arrangement as the dark one, tilted 3 degrees the
  // other way.
  dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(15,19,31,76)),null,new Rect(120,130,276,108),13,13);
  dc.DrawRoundedRectangle(Brushes.White,new Pen(new SolidColorBrush(Color.FromRgb(226,231,249)),1),new Rect(116,121,276,108),13,13);
  dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(238,241,255)),null,new Rect(132,136,25,25),7,7);
  Text(dc,"A",139,139,13,Color.FromRgb(88,101,232),true);
  Text(dc,"Japanese  →  English",166,139,11,Color.FromRgb(117,128,153));
  Text(dc,"Your next journey,",133,173,17,Color.FromRgb(26,35,62),true);
  Text(dc,"a little more freedom.",133,197,17,Color.FromRgb(26,35,62),true);
  dc.Pop();

  dc.DrawGeometry(Brushes.White,new Pen(new SolidColorBrush(Color.FromRgb(73,87,217)),2),
   Geometry.Parse("M302,95 L304,122 311,115 318,130 325,127 318,112 329,111 Z"));
  var sparkle=new Pen(new SolidColorBrush(Color.FromRgb(112,125,227)),1.5);
  dc.DrawLine(sparkle,new Point(354,27),new Point(354,39));
  dc.DrawLine(sparkle,new Point(348,33),new Point(360,33));
  // These two pops undo the scale and the centring offset pushed at the start.
  dc.Pop();dc.Pop();
 }
 /// <summary>
 /// The point is the top-left of the text box, and pixels-per-dip comes from this element's DPI so
 /// text renders sharply on scaled displays.
 /// </summary>
 void Text(DrawingContext dc,string text,double x,double y,double size,Color color,bool bold=false)=>
  dc.DrawText(new FormattedText(text,System.Globalization.CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface(new FontFamily("Segoe UI"),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),size,new SolidColorBrush(color),VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x,y));
}
