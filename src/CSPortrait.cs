/*
 * Exposes the character portrait settings, stored as text entries in a D20Workspace, as bindable
 * values: the image loaded from the "Character Portrait" text, a top-left offset and a zoom scale.
 * Getters read the workspace text on every access and fall back to defaults when it is empty or
 * unparsable, while setters write text back and raise change notifications. Update is the refresh
 * hook that tells bindings to read the image and the offset again.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using D20RulesEngine;

namespace CharTracker
{
    public class CSPortrait : PanelContent
    {
        /// <summary>
        /// Last loaded image, paired with bmimageUrl, the text it was loaded from, so repeated
        /// reads of Source with unchanged text do not reload it.
        /// </summary>
        private BitmapImage _bmimage;

        private string bmimageUrl;
        private D20Workspace ws;
        public BitmapImage Source
        {
            get
            {
                string urlString = ws.GetTextString("Character Portrait");
                if (urlString == bmimageUrl)
                {
                    return _bmimage;
                }
                else if (urlString == "")
                {
                    _bmimage = null;
                    bmimageUrl = null;
                    return null;
                }

                try
                {
                    // The text is recorded before loading, so if loading throws, later reads with
                    // the same text return the cached null rather than trying again.
                    bmimageUrl = urlString;
                    _bmimage = new BitmapImage();
                    _bmimage.BeginInit();
                    _bmimage.UriSource = new Uri(urlString);
                    _bmimage.EndInit();
                    return _bmimage;
                }
                catch 
                {
                    _bmimage = null;
                    return null;
                }
            }
        }
        public Thickness Margin
        {
            get
            {
                double left = 0;
                double top = 0;
                try
                {
                    // Both values are parsed inside one try, so if the top text fails, a left
                    // value already parsed is kept: left "12" and top "abc" give Thickness(12, 0,
                    // 0, 0).
                    left = double.Parse(ws.GetTextString("PortraitLeftMargin"));
                    top = double.Parse(ws.GetTextString("PortraitTopMargin"));
                }
                catch { }

                return new Thickness(left, top, 0, 0);
            }
            set
            {
                ws.SetTextString("PortraitLeftMargin", value.Left.ToString());
                ws.SetTextString("PortraitTopMargin", value.Top.ToString());
                this.OnPropertyChanged("Margin");
            }
        }
        public double ScaleFactor
        {
            get
            {
                string scaleText = ws.GetTextString("PortraitZoomScale");
                if (scaleText != "")
                {
                    try
                    {
                        return double.Parse(scaleText);
                    }
                    catch { }
                }

                return 1.0;
            }
            set
            {
                ws.SetTextString("PortraitZoomScale", value.ToString());
                this.OnPropertyChanged("ScaleFactor");
            }
        }

        public CSPortrait(D20Workspace _ws)
        {
            ws = _ws;
        }


        public void Update()
        {
            string urlString = ws.GetTextString("Character Portrait");
            if (urlString != bmimageUrl)
            {
                this.OnPropertyChanged("Source");
            }

            // Margin is announced on every call, but Source only when the text differs from the
            // cached one, since a new text makes the getter load a new image.
            this.OnPropertyChanged("Margin");
        }
    }
}
