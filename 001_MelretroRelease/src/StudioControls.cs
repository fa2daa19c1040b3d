/*
 * Holds the data and the two custom-drawn WinForms controls used to edit timed verses. VerseCue
 * stores one ayah's span in seconds. PreviewSurface paints a centred 16:9 or 9:16 frame, fills it
 * with centre-cropped artwork and lays a caption over it. EditTimeline draws background,
 * recitation and verse rows over a zoomable time window. It turns mouse and keyboard input into
 * SeekRequested events. Its data fields are set from outside and read only when it paints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Media;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Melretro.Release
{
    /// <summary>
    /// Start and End are seconds on the same scale as EditTimeline.Duration. They can be changed
    /// after construction, while Ayah and Text cannot.
    /// </summary>
    sealed class VerseCue
    {
        internal double Start, End;
        internal readonly int Ayah;
        internal readonly string Text;
        internal VerseCue(double start,double end,int ayah,string text)
        {
            Start=start; End=end; Ayah=ayah; Text=text;
        }
    }

    sealed class PreviewJob
    {
        internal readonly Process Process;
        internal bool Keep,Stopped;
        internal PreviewJob(Process process,string output)
        {
            Process=process;
        }
    }

    /// <summary>
    /// Landscape, RightText and Caption are read only in OnPaint, so a change shows up only after
    /// the control is invalidated.
    /// </summary>
    sealed class PreviewSurface : Control
    {
        Image artwork;
        internal bool Landscape;
        internal bool RightText;
        internal string Caption="";
        internal PreviewSurface()
        {
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.OptimizedDoubleBuffer,true);
            BackColor=Color.FromArgb(6,12,23);
        }
        /// <summary>
        /// The surface takes ownership of the image. The old one is disposed only after the swap,
        /// so OnPaint never draws a disposed image. Passing null clears the artwork.
        /// </summary>
        internal void SetImage(Image image)
        {
            Image old=artwork;
            artwork=image;
            if(old!=null) old.Dispose();
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g=e.Graphics;
            g.Clear(BackColor);
            // Measure the frame that will really be rendered, including the player rim.
            float ratio=Landscape?16f/9f:9f/16f;
            // The frame is fitted inside the client area minus a margin, keeping the aspect ratio.
            // Example: a 400x300 control in landscape gives 380x282; 380 is less than
            // 282*16/9≈501, so height becomes 380/(16/9)≈213.8.
            float width=Math.Max(1,ClientSize.Width-20);
            float height=Math.Max(1,ClientSize.Height-18);
            if(width>height*ratio) width=height*ratio;
            else height=width/ratio;
            RectangleF frame=new RectangleF((ClientSize.Width-width)/2,
                (ClientSize.Height-height)/2,width,height);
            using(LinearGradientBrush background=new LinearGradientBrush(
                frame,Color.FromArgb(15,39,57),Color.FromArgb(8,19,35),55F))
                g.FillRectangle(background,frame);
            if(artwork!=null)
            {
                int sourceWidth=artwork.Width,sourceHeight=artwork.Height;
                // The artwork is centre-cropped to the frame's ratio rather than stretched.
                // Example: 1920x1080 art in portrait (0.5625) keeps width (int)(1080*0.5625)=607,
                // taken from x=(1920-607)/2=656.5.
                if((float)sourceWidth/sourceHeight>ratio)
                    sourceWidth=Math.Max(1,(int)(sourceHeight*ratio));
                else sourceHeight=Math.Max(1,(int)(sourceWidth/ratio));
                RectangleF source=new RectangleF((artwork.Width-sourceWidth)/2F,
                    (artwork.Height-sourceHeight)/2F,sourceWidth,sourceHeight);
                g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                g.DrawImage(artwork,frame,source,GraphicsUnit.Pixel);
            }
            using(Pen rim=new Pen(Color.FromArgb(58,98,117)))
                g.DrawRectangle(rim,frame.X,frame.Y,frame.Width,frame.Height);
            bool custom=!string.IsNullOrWhiteSpace(Caption);
            string label=custom?Caption:"معاينة آياتي";
            // Inset is clamped to 6–14 px and the font to 9–26 pt. A 380 px landscape frame gives
            // inset 14 and font 380/27≈14.1.
            float inset=Math.Max(6,Math.Min(14,width/14));
            float fontSize=Math.Max(9,Math.Min(26,width/(Landscape?27f:15f)));
            RectangleF text=RectangleF.Inflate(frame,-inset,-inset);
            using(StringFormat format=new StringFormat
            {Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,
             Trimming=StringTrimming.EllipsisWord})
            {
                // The placeholder text is always laid out right-to-left; a custom caption is only
                // when RightText is set.
                if(RightText||!custom) format.FormatFlags|=StringFormatFlags.DirectionRightToLeft;
                using(Font font=new Font("Segoe UI",fontSize,custom?FontStyle.Bold:FontStyle.Regular))
                {
                    if(custom)
                    {
                        // A semi-transparent band (alpha 159) is drawn behind a custom caption. It
                        // is at least fontSize+12 tall and never taller than the text area.
                        SizeF measured=g.MeasureString(label,font,
                            new SizeF(text.Width,text.Height),format);
                        float bandHeight=Math.Min(text.Height,
                            Math.Max(fontSize+12,measured.Height+10));
                        using(SolidBrush band=new SolidBrush(Color.FromArgb(159,4,10,17)))
                            g.FillRectangle(band,new RectangleF(text.X,
                                text.Y+(text.Height-bandHeight)/2,text.Width,bandHeight));
                    }
                    using(SolidBrush brush=new SolidBrush(custom?Color.White:
                        Color.FromArgb(164,205,220)))
                        g.DrawString(label,font,brush,text,format);
                }
            }
        }
        protected override void Dispose(bool disposing)
        {
            // Clearing through SetImage disposes the owned artwork along with the control.
            if(disposing) SetImage(null);
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Head is never assigned here; the playhead moves only when it is set from outside. Zooming,
    /// Home and End change only the visible window.
    /// </summary>
    sealed class EditTimeline : Control
    {
        const int LabelWidth=77;
        internal event Action<double> SeekRequested;
        internal IList<VerseCue> Cues;
        internal double Duration,Head;
        internal bool HasAudio,HasBackground;
        internal int Active=-1;
        /// <summary>
        /// start is the time in seconds at the left edge of the track; zoom stays between 1 and 96.
        /// </summary>
        double start,zoom=1;
        bool dragging;
        /// <summary>
        /// This is the number of visible seconds. The 0.05 floor keeps ToX's division non-zero when
        /// Duration is 0.
        /// </summary>
        double Window{get{return Math.Max(0.05,Duration/zoom);}}
        internal EditTimeline()
        {
            BackColor=Color.FromArgb(12,25,43); ForeColor=Color.WhiteSmoke;
            TabStop=true; AccessibleName="الخط الزمني للتلاوة والآيات";
            AccessibleDescription="اضغط لتحديد الوقت. استخدم عجلة الفأرة لتكبير الخط الزمني.";
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|
                ControlStyles.Selectable|ControlStyles.OptimizedDoubleBuffer,true);
        }
        /// <summary>
        /// The track runs from LabelWidth to 9 px before the right edge. Example: width 777 gives a
        /// 691 px track; with Duration 60 and zoom 1, 30 s maps to 77+345.5=422.5.
        /// </summary>
        float ToX(double seconds)
        {
            return LabelWidth+(float)((seconds-start)/Window*Math.Max(1,ClientSize.Width-LabelWidth-9));
        }
        /// <summary>
        /// The result is clamped to 0..Duration, so dragging past either edge seeks to the start or
        /// the end.
        /// </summary>
        double FromX(int x)
        {
            return Math.Max(0,Math.Min(Duration,start+
                Window*(x-LabelWidth)/Math.Max(1,ClientSize.Width-LabelWidth-9)));
        }
        void MoveHead(int x)
        {
            var handler=SeekRequested;
            // The handler is copied first so an unsubscribe between the check and the call cannot
            // cause a null call. Seeking is skipped while there is no duration.
            if(handler!=null && Duration>0) handler(FromX(x));
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicks in the label column are ignored. Capture keeps move events coming while the
            // pointer is outside the control.
            if(e.Button==MouseButtons.Left && e.X>=LabelWidth)
            {
                Focus(); Capture=true; dragging=true; MoveHead(e.X);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if(dragging) MoveHead(e.X);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Release sends one last seek at the release position.
            if(dragging){dragging=false;Capture=false;MoveHead(e.X);}
        }
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // If capture is lost without a mouse-up, the drag ends so later moves do not seek.
            if(!Capture) dragging=false;
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if(Duration<=0) return;
            // The time under the cursor stays fixed while zooming. Example: Duration 60, zoom
            // 1→1.45, window ≈41.4 s; with the cursor mid-track, anchor 30 gives start
            // ≈30-20.7=9.3.
            double anchor=FromX(e.X),change=e.Delta>0?1.45:1/1.45;
            zoom=Math.Max(1,Math.Min(96,zoom*change));
            double ratio=Math.Max(0,Math.Min(1,(double)(e.X-LabelWidth)/Math.Max(1,
                ClientSize.Width-LabelWidth-9)));
            start=Math.Max(0,Math.Min(Math.Max(0,Duration-Window),anchor-Window*ratio));
            Invalidate();
        }
        /// <summary>
        /// Without this, the arrow, Home and End keys would go to focus navigation instead of
        /// OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys key)
        {
            Keys code=key&Keys.KeyCode;
            return code==Keys.Left||code==Keys.Right||code==Keys.Home||code==Keys.End?true:
                base.IsInputKey(key);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if(SeekRequested==null||Duration<=0) return;
            // Arrows step one second from Head; Home and End also scroll the window to that end.
            if(e.KeyCode==Keys.Left) SeekRequested(Math.Max(0,Head-1));
            else if(e.KeyCode==Keys.Right) SeekRequested(Math.Min(Duration,Head+1));
            else if(e.KeyCode==Keys.Home){start=0; SeekRequested(0);}
            else if(e.KeyCode==Keys.End){start=Math.Max(0,Duration-Window);
                SeekRequested(Duration);}
            else return;
            e.Handled=true; Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g=e.Graphics;
            g.Clear(BackColor);
            // Start is clamped again because Duration can change from outside between paints.
            start=Math.Max(0,Math.Min(Math.Max(0,Duration-Window),start));
            // A 24 px header holds the time labels. The three rows share the height left after a 6
            // px bottom margin, each at least 18 px.
            float top=18, rowHeight=Math.Max(top,(ClientSize.Height-24-6)/3F);
            float right=Math.Max(LabelWidth+1,ClientSize.Width-9);
            string[] names={"الخلفية","التلاوة","الآيات"};
            using(Pen rule=new Pen(Color.FromArgb(43,72,92)))
            using(SolidBrush textBrush=new SolidBrush(Color.FromArgb(170,195,216)))
            using(Font font=new Font("Segoe UI",9))
            using(Font smaller=new Font("Segoe UI",8))
            {
                for(int row=0;row<3;row++)
                {
                    float y=24+row*rowHeight;
                    g.DrawString(names[row],font,textBrush,new RectangleF(5,y+6,70,rowHeight));
                    g.DrawLine(rule,LabelWidth,y,right,y);
                }
                if(Duration<=0)
                {
                    g.DrawString("اختار التلاوة عشان يظهر الخط الزمني",font,textBrush,LabelWidth+10,5);
                    return;
                }
                // Seven grid lines split the window into six parts; the last line has no label so
                // it does not run past the right edge.
                for(int division=0;division<=6;division++)
                {
                    double when=start+Window*division/6.0;
                    float x=ToX(when);
                    g.DrawLine(rule,x,21,x,ClientSize.Height-4);
                    if(division<6)
                    {
                        var span=TimeSpan.FromSeconds(when);
                        g.DrawString(span.ToString(span.TotalHours>=1?@"h\:mm\:ss":@"m\:ss",
                            CultureInfo.InvariantCulture),smaller,textBrush,x+3,3);
                    }
                }
                // The background row is always filled and HasBackground only picks its colour; the
                // recitation band appears only with HasAudio.
                DrawBand(g,LabelWidth+1,right,27,rowHeight-6,HasBackground?
                    Color.FromArgb(54,70,143):Color.FromArgb(31,56,81));
                if(HasAudio) DrawBand(g,LabelWidth+1,right,24+rowHeight+3,rowHeight-6,
                    Color.FromArgb(15,105,117));
                if(Cues!=null) for(int index=0;index<Cues.Count;index++)
                {
                    // Cues are clipped to the visible track, and a cue wholly outside it is
                    // skipped. The ayah number is drawn only when the band is wider than 26 px.
                    VerseCue cue=Cues[index]; float begin=Math.Max(LabelWidth+1,ToX(cue.Start));
                    float end=Math.Min(right,ToX(cue.End));
                    if(end<=begin) continue;
                    float y=24+2*rowHeight+3;
                    DrawBand(g,begin,end,y,rowHeight-6,index==Active?
                        Color.FromArgb(255,191,75):Color.FromArgb(160,90,28));
                    if(end-begin>26) g.DrawString(cue.Ayah.ToString(
                        CultureInfo.InvariantCulture),smaller,index==Active?Brushes.Black:
                        Brushes.White,begin+4,y+3);
                }
                // The playhead is drawn only while Head is inside the visible window.
                float headX=ToX(Head);
                if(headX>=LabelWidth&&headX<=right)
                {
                    using(Pen head=new Pen(Color.White,2))
                    {
                        g.DrawLine(head,headX,20,headX,ClientSize.Height-3);
                        g.FillEllipse(Brushes.White,headX-3,18,6,6);
                    }
                }
            }
        }
        /// <summary>
        /// Subtracting 1 from the width leaves a 1 px gap between adjacent cues. The minimum sizes
        /// keep very short cues visible.
        /// </summary>
        static void DrawBand(Graphics g,float left,float right,float y,float height,Color color)
        {
            using(SolidBrush brush=new SolidBrush(color))
                g.FillRectangle(brush,left,y,Math.Max(1,right-left-1),Math.Max(2,height));
        }
    }
}
