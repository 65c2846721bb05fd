/*
 * Shows the latest WinSAT formal assessment scores in a WPF window. The user can re-run the
 * assessment, capture the score grid to a PNG file or upload it to Imgur, or save the scores as an
 * HTML page. On load, the score box is painted from the DWM colorization colour, and LoadScores
 * reads the newest *Formal*.xml file from the Windows DataStore folder into five subscore labels
 * and a base score label. Those labels are the shared state that ColorizeMinimal,
 * GetStyleForMinimal and the HTML export all read as text. Running the assessment shows a modal
 * WaitWindow, which p_Exited closes on the UI thread before it reloads the scores.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Size = System.Drawing.Size;

namespace WEI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //Default main window constructor
        public MainWindow()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Holds the wait dialog only while an assessment process runs. p_Exited uses null to tell
        /// whether a dialog is still open, and clears the field after closing it.
        /// </summary>
        private WaitWindow waitwindow;

        /// <summary>
        /// Splits a packed value by shifting out one byte at a time, with alpha in the top byte.
        /// For example, 0x80FF0000 gives A=128, R=255, G=0, B=0.
        /// </summary>
        private Color UintToColor(uint value)
        {
            return Color.FromArgb((byte)((value >> 24) & 0xFF), (byte)(value >> 16 & 0xFF), (byte)(value >> 8 & 0xFF), (byte)(value & 0xFF));
        }

        private void SetScoreBackground()
        {
            DWMAPI.DwmColorParams DwmParams = new DWMAPI.DwmColorParams();
            // Only ColorizationColor from the filled struct is used, read as ARGB by UintToColor,
            // so the score box takes on that colour including its alpha.
            DWMAPI.DwmpGetColorizationParameters(out DwmParams);

            Color AccentColour = UintToColor(DwmParams.ColorizationColor);

            // btnSave_Click reads this brush back and casts it to SolidColorBrush, so it must stay
            // a solid brush.
            ScoreRectangle.Background = new SolidColorBrush(AccentColour);
        }
        
        private string FormatScore(string data)        
        {
            string dumbSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Swapping the dot for the culture separator turns "7.9" into "7,9" under a culture
            // whose separator is a comma, and leaves it unchanged under en-US.
            string formattedData = data.Replace(".", dumbSeparator);
            formattedData = String.Format("{0:0" + dumbSeparator + "0}", formattedData);
            // A value without a separator gains a zero decimal, so "5" becomes "5.0" under en-US.
            // Whole and fractional scores then read alike, which matters because ColorizeMinimal
            // compares them as text.
            return formattedData.Contains(dumbSeparator) ? formattedData : formattedData + dumbSeparator + "0";
        }

        private void ColorizeMinimal(Label curLabel)
        {
            // The comparison is on display text, not numbers, so it relies on both labels having
            // passed through FormatScore. Every subscore equal to the base score is shaded, so a
            // tie highlights several rows.
            if (curLabel.Content.ToString() == lblSystemScore.Content.ToString())
            {
                curLabel.Background = FindResource("ScoreColumnBackgroundBrush") as Brush;
            }
        }
        /// <summary>
        /// HTML counterpart of ColorizeMinimal. It returns the extra class name, with its leading
        /// space, for a subscore equal to the base score.
        /// </summary>
        private string GetStyleForMinimal(Label curLabel)
        {
            if (curLabel.Content.ToString() == lblSystemScore.Content.ToString())
            {
                return " currentscore";
            }
            return "";
        }

        private void LoadScores()
        {
            // Clearing backgrounds and text first means a reload after a re-run drops earlier
            // highlights. If the folder or data file is missing, the window shows "unrated" rather
            // than stale scores.
            valMemory.Background = null;
            valDesktopGraphics.Background = null;
            valDisk.Background = null;
            valGraphics.Background = null;
            valProcessor.Background = null;

            valMemory.Content = "unrated";
            valDesktopGraphics.Content = "unrated";
            valDisk.Content = "unrated";
            valGraphics.Content = "unrated";
            valProcessor.Content = "unrated";

            // Placeholder base score in the same shape FormatScore produces, such as "0.0" or
            // "0,0" depending on the culture.
            lblSystemScore.Content = "0" + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "0";
            RunTheAssessment.Text = "Run the assessment";


            string folderpath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Performance\WinSAT\DataStore";
            var info = new DirectoryInfo(folderpath);
            if (!info.Exists) return; //No assessment has been run yet.
            // The pattern matches files from formal runs, the mode the assessment button starts.
            // Sorting newest LastWriteTime first lets First pick the most recent run.
            var files = info.GetFiles("*Formal*.xml").OrderByDescending(f => f.LastWriteTime);
            if (files.Count() == 0) return; //Something has gone wrong.
            FileInfo curfile = files.First();
            // The label shows the file's CreationTime, although the file was chosen by
            // LastWriteTime.
            lblLastUpdate.Content = "Last scores update: " + curfile.CreationTime;

            XDocument xmlDocument = XDocument.Load(curfile.FullName);

            // The base score must be set before any ColorizeMinimal call, because each call
            // compares against it. First throws if an element is absent.
            lblSystemScore.Content = FormatScore(xmlDocument.Descendants("SystemScore").First().Value);

            valMemory.Content = FormatScore(xmlDocument.Descendants("MemoryScore").First().Value);
            ColorizeMinimal(valMemory);

            valProcessor.Content = FormatScore(xmlDocument.Descendants("CpuScore").First().Value);
            ColorizeMinimal(valProcessor);

            valGraphics.Content = FormatScore(xmlDocument.Descendants("GraphicsScore").First().Value);
            ColorizeMinimal(valGraphics);

            valDisk.Content = FormatScore(xmlDocument.Descendants("DiskScore").First().Value);
            ColorizeMinimal(valDisk);

            valDesktopGraphics.Content = FormatScore(xmlDocument.Descendants("GamingScore").First().Value);
            ColorizeMinimal(valDesktopGraphics);
            
            // Reached only after all five subscores and the base score have loaded, so the link
            // text switches only when results exist.
            RunTheAssessment.Text = "Re-run the assessment";
        }

        //Window is loaded
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The brush is set before scores load; btnSave_Click later depends on it being a
            // SolidColorBrush.
            SetScoreBackground();
            LoadScores();
        }

        //Attach to Windows messages to handle a change in colour balance
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HwndSource exists only once the window has a native handle, which is why the
            // hook is added here and not in the constructor.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
        }

        //Windows messages
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            // On either of the two message codes, the colorization parameters are read again and
            // ScoreRectangle is repainted.
            if (msg == 0x320 || msg == 0x31E)
            {
                SetScoreBackground();
            }
            // handled is never set, so returning zero leaves every message, including these two,
            // to WPF's normal processing.
            return IntPtr.Zero;
        }

        //Run The Assessment
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\system32\WinSAT.exe";
            psi.Arguments = "formal";
            // The runas verb asks Windows to start WinSAT elevated. Declining the prompt makes
            // Process.Start throw, which lands in the catch below and shows the error text.
            psi.Verb = "runas";
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            bool SHOW = false;
            Process p = null;
            // EnableRaisingEvents must be true for Exited to fire. SHOW turns true only when every
            // statement in the try succeeded, so a failed start never opens the wait dialog.
            try { p = Process.Start(psi); p.EnableRaisingEvents = true; p.Exited += p_Exited; SHOW = true; }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message); }
            if (!SHOW) return;
            waitwindow = new WaitWindow(ref p);
            waitwindow.Owner = this;
            // ShowDialog blocks this handler until p_Exited closes the dialog.
            waitwindow.ShowDialog();
        }

        void p_Exited(object sender, EventArgs e)
        {
            // Exited is raised off the UI thread, so closing the dialog and reloading go through
            // Dispatcher.Invoke. The null check skips all of this when no dialog is recorded.
            if (waitwindow != null)
            {
                Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() => {
                    waitwindow.Close();
                    waitwindow = null;
                    // Reloading after the dialog closes picks up the new formal data file written
                    // by the finished run.
                    LoadScores();
                }));
            }
        }

        //Take Screenshot button
        private void btnTakeScreenshot_Click(object sender, RoutedEventArgs e)
        {
            Screenshot(true);
        }

        //Upload to Imgur button
        private void btnImgur_Click(object sender, RoutedEventArgs e)
        {
            Screenshot(false);
        }

        //Take a Screenshot
        private void Screenshot(bool SaveToFile)
        {
            //Capture the screen
            int width = 1 + (Int32)DataGrid.ActualWidth;
            // Casting ActualWidth and ActualHeight drops the fraction, and the added 1 keeps the
            // last partial column and row. For example, a width of 412.6 gives 413.
            int height = 1 +(Int32)DataGrid.ActualHeight;
            Bitmap bmpScreenshot = new Bitmap(width, height, PixelFormat.Format32bppArgb);            
            Graphics gfxScreenshot = Graphics.FromImage(bmpScreenshot);            
            Size sz = new Size(width, height);
            // TransformToAncestor maps DataGrid's top-left corner into window coordinates, and
            // PointToScreen turns that into the screen origin CopyFromScreen copies from.
            var transform = DataGrid.TransformToAncestor(this);
            var point = transform.Transform(new System.Windows.Point(0,0));
            point = this.PointToScreen(point);
            // Copies pixels from the screen itself, so whatever is visible over the grid at that
            // moment is captured too.
            gfxScreenshot.CopyFromScreen((Int32)point.X, (Int32)point.Y, 0, 0, sz, CopyPixelOperation.SourceCopy);            
            
            //Save it and associated tasks
            string fname = "";
            if (SaveToFile)
            {
                //Save the file
                Microsoft.Win32.SaveFileDialog sf = new Microsoft.Win32.SaveFileDialog();
                sf.Filter = "*.png|*.png";
                sf.FileName = "";
                // Cancelling disposes the Graphics and Bitmap before returning, because the normal
                // path frees them only after saving.
                if (!sf.ShowDialog().Value) { gfxScreenshot.Dispose(); bmpScreenshot.Dispose(); return; }
                fname = sf.FileName;                
            }
            else
            {
                //Create filename in the Temporary directory
                fname = Path.GetRandomFileName() + ".png";                
                // GetRandomFileName already carries its own random extension, so the result looks
                // like name.ext.png. The file is deleted again after the upload.
                fname = System.IO.Path.GetTempPath() + "\\" + fname; 
            }

            //Save the screenshot and work with it appropriately
            bmpScreenshot.Save(fname, System.Drawing.Imaging.ImageFormat.Png);
            gfxScreenshot.Dispose();
            bmpScreenshot.Dispose();
            
            if (!SaveToFile)
            {
                //Upload to Imgur
                string imgurUrl = uploadImage(fname);
                // The temporary file is deleted once uploadImage returns, which is only after any
                // retries have reread it.
                File.Delete(fname);
                // An empty result means the upload failed or no link line was found, so no URL
                // dialog opens.
                if (imgurUrl.Length > 0) new UrlWindow(imgurUrl) { Owner = this }.ShowDialog();
            }
        }

        //Upload to Imgur
        private string uploadImage(string fileToUpload)
        {
            string res = "";
            try
            {
                string ImgurClientId = "YOUR_IMGUR_CLIENT_ID";
                using (WebClient client = new WebClient())
                {
                    var data = new NameValueCollection();
                    // The PNG is sent base64-encoded in the image form field, posted with a
                    // Client-ID authorization header to the XML endpoint.
                    data.Add("image", Convert.ToBase64String(File.ReadAllBytes(fileToUpload)));
                    client.Headers.Add("Authorization", "Client-ID " + ImgurClientId);
                    var response = client.UploadValues("https://api.imgur.com/3/upload.xml", data);
                    var responseStream = new StreamReader(new MemoryStream(response));
                    string line = "";
                    // Every line containing "link" is parsed and overwrites res, so the last such
                    // line wins.
                    while (responseStream.Peek() >= 0)
                    {
                        line = responseStream.ReadLine();
                        if ((line != null) && (line.Contains("link")))
                        {
                            // The link starts after the tag's ">" before its scheme's ":", so both
                            // http and https links are kept whole.
                            line = line.Substring(line.LastIndexOf(">", line.IndexOf(":", StringComparison.Ordinal), StringComparison.Ordinal) + 1);
                            // Cutting at the first "<" drops the closing tag. For example,
                            // "<link>a:b</link>" yields "a:b".
                            line = line.Substring(0, line.IndexOf("<", StringComparison.Ordinal));
                            res = line;
                        }
                    }
                    responseStream.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                res = "";

                string message = ex.Message;
                // Status codes are recognised only by searching the exception message for their
                // digits, so any message containing "429" or "500" gets the longer explanation.
                if (message.Contains("429"))
                    message = "Error Code 429: Rate limiting\nThis most likely means you've uploaded too many images\nPlease wait a couple of hours and try again";
                else if (message.Contains("500"))
                    message = "Error Code 500: Unexpected internal error\nThis means something is broken with the imgur service\nPlease try again later";
                MessageBoxResult mr = MessageBox.Show("Sorry, there was an error in uploading the file!\nThe error says:\n" + message + "\nTry again?", this.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Yes retries by calling uploadImage again with the same file, which still exists
                // because the caller deletes it only afterwards. Each retry nests one more call;
                // No returns the empty string.
                if (mr == MessageBoxResult.Yes) res = uploadImage(fileToUpload);
            }
            return res;
        }

        //Dradavia hyperlink
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Starts iexplore.exe with the fixed address as its argument, not the default browser.
            Process.Start("iexplore.exe", "http://dradavia.com");
        }

        //Save the current page
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog sf = new Microsoft.Win32.SaveFileDialog();
            sf.FileName = "WEI.html";
            sf.Filter = "*.html|*.html";
            // The page is built only after the user picks a path; cancelling writes nothing.
            if (sf.ShowDialog().Value)
            {
                // The page is assembled as one line of markup with its styles inlined, so the
                // saved file needs no companion files.
                string html = "";
                html += "<html lang=\"en-US\">";
                html += "<head>";
                html += "<meta charset=\"UTF-8\" />";
                html += "<title>Windows Experience Index</title>";
                html += "<style>";
                html += "body {font-family: Segoe UI;font-size:13px;}";
                html += "#wrap {display:block; width:900px; margin:0 auto;}";
                html += "h1 {color:#003399;}";
                html += "table {border:0;padding:0; border-collapse:collapse;width:900px; ";
                html += "background: #e3e7ec; /* Old browsers */";
                html += "/* IE9 SVG, needs conditional override of 'filter' to 'none' */";
                html += "background: url(data:image/svg+xml;base64,PD94bWwgdmVyc2lvbj0iMS4wIiA/Pgo8c3ZnIHhtbG5zPSJodHRwOi8vd3d3LnczLm9yZy8yMDAwL3N2ZyIgd2lkdGg9IjEwMCUiIGhlaWdodD0iMTAwJSIgdmlld0JveD0iMCAwIDEgMSIgcHJlc2VydmVBc3BlY3RSYXRpbz0ibm9uZSI+CiAgPGxpbmVhckdyYWRpZW50IGlkPSJncmFkLXVjZ2ctZ2VuZXJhdGVkIiBncmFkaWVudFVuaXRzPSJ1c2VyU3BhY2VPblVzZSIgeDE9IjAlIiB5MT0iMCUiIHgyPSIxMDAlIiB5Mj0iMCUiPgogICAgPHN0b3Agb2Zmc2V0PSIwJSIgc3RvcC1jb2xvcj0iI2UzZTdlYyIgc3RvcC1vcGFjaXR5PSIxIi8+CiAgICA8c3RvcCBvZmZzZXQ9IjEwMCUiIHN0b3AtY29sb3I9IiNmZmZmZmYiIHN0b3Atb3BhY2l0eT0iMSIvPgogIDwvbGluZWFyR3JhZGllbnQ+CiAgPHJlY3QgeD0iMCIgeT0iMCIgd2lkdGg9IjEiIGhlaWdodD0iMSIgZmlsbD0idXJsKCNncmFkLXVjZ2ctZ2VuZXJhdGVkKSIgLz4KPC9zdmc+);";
                html += "background: -moz-linear-gradient(left, #e3e7ec 0%, #ffffff 100%); /* FF3.6+ */";
                html += "background: -webkit-gradient(linear, left top, right top, color-stop(0%,#e3e7ec), color-stop(100%,#ffffff)); /* Chrome,Safari4+ */";
                html += "background: -webkit-linear-gradient(left, #e3e7ec 0%,#ffffff 100%); /* Chrome10+,Safari5.1+ */";
                html += "background: -o-linear-gradient(left, #e3e7ec 0%,#ffffff 100%); /* Opera 11.10+ */";
                html += "background: -ms-linear-gradient(left, #e3e7ec 0%,#ffffff 100%); /* IE10+ */";
                html += "background: linear-gradient(to right, #e3e7ec 0%,#ffffff 100%); /* W3C */";
                html += "filter: progid:DXImageTransform.Microsoft.gradient( startColorstr='#e3e7ec', endColorstr='#ffffff',GradientType=1 ); /* IE6-8 */";                                
                html += "}";
                html += "th { font-weight:normal;}";
                html += ".bold { font-weight:bold; }";
                html += ".datacell { padding:5px 10px; 5px;}";
                html += ".subscorecell { padding:5px 5px 5px; text-align:right;}";
                html += ".scorecell { background:#E4E7F2; width:150px}";
                html += ".currentscore {background:#E4E7F2;}";
                html += ".hdr { border-width: 2px 0 1px 0; border-style:solid; border-color:#ccc; background:#FFFFFF;}";
                html += ".ftr { border-width: 0 0 1px 0; border-style:solid; border-color:#ccc;}";
                html += ".score {display: block;";
                html += "margin:0 auto;";
                html += "width:80px;height:80px;";
                html += "line-height: 67px;";
                // The cast relies on SetScoreBackground having set a SolidColorBrush on
                // ScoreRectangle.
                Color _col = ((SolidColorBrush)ScoreRectangle.Background).Color;
                System.Drawing.Color acol = System.Drawing.Color.FromArgb(_col.A, _col.R, _col.G, _col.B);
                // ColorTranslator.ToHtml writes a colour built with FromArgb as #RRGGBB, so the
                // accent's alpha byte is not carried into the page.
                html += "background:" + ColorTranslator.ToHtml(acol) + ";";
                html += "text-align:center;";
                html += "}";
                html += ".scorevalue { display:inline-block; vertical-align:middle;color:white;font-size:300%; text-shadow: 1px 2px 1px #000;}";                
                html += ".spam {display:block;text-align:right;}";
                html += "</style>";
                html += "</head>";
                html += "<body>";
                html += "<div id=\"wrap\">";
                html += "<h1>Windows Experience Index</h1>";
                html += "<table>";
                html += "<tr class=\"hdr\">";
                html += "<th class=\"bold\">Component</th><th>What is rated</th><th>Subscore</th><th>Base score</th>";
                html += "</tr>";
                html += "<tr>";
                // The base score cell spans all five subscore rows, mirroring the RowSpan of the
                // on-screen grid. The subscore cells take the currentscore class under the same
                // rule as ColorizeMinimal.
                html += "<td class=\"bold datacell\">Processor</td><td class=\"datacell\">Calculations per second</td><td class=\"subscorecell" + GetStyleForMinimal(valProcessor) + "\">" + valProcessor.Content.ToString() + "</td><td rowspan=\"5\" class=\"scorecell\"><div class=\"score\"><span class=\"scorevalue\">" + lblSystemScore.Content.ToString() + "</span></div></td>";
                html += "</tr>";
                html += "<tr>";
                // Values are copied from the labels exactly as displayed, so a machine with no
                // assessment exports "unrated" subscores and the placeholder base score.
                html += "<td class=\"bold datacell\">Memory (RAM)</td><td class=\"datacell\">Memory operations per second</td><td class=\"subscorecell" + GetStyleForMinimal(valMemory) + "\">" + valMemory.Content.ToString() + "</td>";
                html += "</tr>";
                html += "<tr>";
                html += "<td class=\"bold datacell\">Graphics</td><td class=\"datacell\">Desktop graphics performance</td><td class=\"subscorecell" + GetStyleForMinimal(valGraphics) + "\">" + valGraphics.Content.ToString() + "</td>";
                html += "</tr>";
                html += "<tr>";
                html += "<td class=\"bold datacell\">Desktop graphics</td><td class=\"datacell\">3D business and gaming graphics performance</td><td class=\"subscorecell" + GetStyleForMinimal(valDesktopGraphics) + "\">" + valDesktopGraphics.Content.ToString() + "</td>";                
                html += "</tr>";
                html += "<tr class=\"ftr\">";
                html += "<td class=\"bold datacell\">Primary hard drive</td><td class=\"datacell\">Disk data transfer rate</td><td class=\"subscorecell" + GetStyleForMinimal(valDisk) + "\">" + valDisk.Content.ToString() + "</td>";
                html += "</tr>";
                html += "</table>";
                html += "<div class=\"spam\"><a href=\"http://dradavia.com\" title=\"Created with Dradavia WEI tool\">Created with Dradavia WEI tool</a></div>";
                html += "</div>";
                html += "</body>";
                html += "</html>";
                // Encoding.UTF8 matches the page's meta charset and writes a byte order mark. Any
                // existing file at the chosen path is overwritten.
                File.WriteAllText(sf.FileName, html, System.Text.Encoding.UTF8);
            }
        }
    }
}
