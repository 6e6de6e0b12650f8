/*
 * Shows an embedded browser window that guides a user through an OAuth sign-in and reports the
 * outcome as the form's DialogResult. The constructor builds the designer controls and applies an
 * optional XML style that can replace the window chrome with a painted title bar, caption, icon
 * and image buttons. It then clears cookies and loads the authorization URL. Each completed page
 * load is checked against the callback URL; on a match the supplied delegate decides Yes or No,
 * the form closes and its thread's message loop ends. Closing any other way turns an unset result
 * into Cancel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

namespace DrareNo.Base
{
    /// <summary>
    /// The style fields below hold defaults that ReadStyle may overwrite. Init, the paint overrides
    /// and the button handlers all read them, so the style must be loaded before layout.
    /// </summary>
    public class WebBrowser : Form
    {
        /// <summary>
        /// Receives the full URL of the completed callback page; true becomes DialogResult.Yes and
        /// false becomes No.
        /// </summary>
        private readonly Func<string, bool> _getAuthorizationCodeMethod;
        /// <summary>
        /// Set only after ReadStyle parses the whole buffer without an exception. While it is
        /// false, Init keeps the standard window frame and hides the painted title-bar controls.
        /// </summary>
        private bool _custom = false;
        /// <summary>
        /// Prefix matched against each completed page's absolute URI; pages that do not start with
        /// it are ignored.
        /// </summary>
        private readonly string _callback;

        #region For the icon
        /// <summary>
        /// Whether OnPaint draws the icon; it stays off unless the icon element sets visible to
        /// true.
        /// </summary>
        private bool _hasIcon = false;
        /// <summary>
        /// Decoded from the icon element's image attribute; when it is null, GetIcon falls back to
        /// the executable's own icon.
        /// </summary>
        private Image _iconImage = null;
        /// <summary>
        /// Created on the first paint that needs it and reused afterwards.
        /// </summary>
        private Icon _icon;
        #endregion

        // For the buttons
        private int _btnOffset = 0;
        /// <summary>
        /// Close-button images: the plain one at rest, the H one on hover and after mouse-up, the P
        /// one while the button is pressed.
        /// </summary>
        private Image _btnCloseImage;
        private Image _btnCloseHImage;
        private Image _btnClosePImage;

        /// <summary>
        /// Maximize images follow the same plain, hover and pressed pattern and are used while the
        /// window is Normal.
        /// </summary>
        private Image _btnMaximizeImage;
        private Image _btnMaximizeHImage;
        private Image _btnMaximizePImage;

        /// <summary>
        /// Shown on the maximize button instead while the window is Maximized.
        /// </summary>
        private Image _btnRestoreImage;
        private Image _btnRestoreHImage;
        private Image _btnRestorePImage;

        /// <summary>
        /// The minimize button stays hidden unless the minimizebutton element sets visible to true
        /// and the maximize button is also shown.
        /// </summary>
        private bool _hasBtnMinimize = false;
        private Image _btnMinimizeImage;

        /// <summary>
        /// Saved by btnMinimize_Click just before minimizing and restored on the next click.
        /// </summary>
        private FormWindowState _previousWindowsState;

        /// <summary>
        /// WinINet entry point used by SuppressWininetBehavior to change how the embedded browser
        /// keeps cookies.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "InternetSetOption", CallingConvention = CallingConvention.StdCall)]
        public static extern bool InternetSetOption(int hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Used by GetIcon to pull the first icon out of the executable when no style icon image is
        /// given.
        /// </summary>
        [DllImport("Shell32", EntryPoint = "ExtractIconEx")]
        public static extern int ExtractIconEx(string sFile, int iIndex, out IntPtr piLargeVersion, out IntPtr piSmallVersion, int amountIcons);
        /// <summary>
        /// Saves the image into memory in the given format and returns those bytes as Base64;
        /// Base64ToImage does the reverse.
        /// </summary>
        public string ImageToBase64(Image image, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Convert Image to byte[]
                image.Save(ms, format);
                byte[] imageBytes = ms.ToArray();

                // Convert byte[] to Base64 String
                string base64String = Convert.ToBase64String(imageBytes);
                return base64String;
            }
        }
        /// <summary>
        /// Turns style attribute values into images. Invalid Base64 makes Convert.FromBase64String
        /// throw FormatException and undecodable image data makes Image.FromStream throw; ReadStyle
        /// catches both.
        /// </summary>
        public Image Base64ToImage(string base64String)
        {
            // Convert Base64 String to byte[]
            byte[] imageBytes = Convert.FromBase64String(base64String);
            MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);
            
            // The stream is not disposed because an image created by Image.FromStream needs its
            // stream kept open for as long as the image lives.
            Image image = Image.FromStream(ms, true);
            return image;
        }

        #region For the body of browser ?
        /// <summary>
        /// With a custom style, true keeps a sizable frame without a system caption and false
        /// removes the frame entirely.
        /// </summary>
        private bool _resizable = true;
        /// <summary>
        /// Width in pixels of the painted edge left visible around the browser on the left, right
        /// and bottom.
        /// </summary>
        private int _borderWidth = 1;
        #endregion

        #region For the title bar
        /// <summary>
        /// Height of the painted title bar and the top offset of the browser.
        /// </summary>
        private int _titleBarHeight = 29;
        /// <summary>
        /// The title bar is painted as a gradient from the top color to the bottom color; the
        /// border color fills everything below it.
        /// </summary>
        private Color _topBackColor = Color.FromArgb(0x00, 0x97, 0xA6);
        private Color _bottomBackColor = Color.FromArgb(0x00, 0x97, 0xA6);
        private Color _borderBackColor = Color.FromArgb(0x00, 0x97, 0xA6);
        #endregion

        #region For the icon
        /// <summary>
        /// Style XML can override only the x position, width and height; the y position always
        /// stays 7.
        /// </summary>
        private int _iconX = 10;
        private int _iconY = 7;
        private int _iconW = 27;
        private int _iconH = 27;
        #endregion

        #region For the Caption
        /// <summary>
        /// Text, left offset and color of lblTitle; these are applied only with a custom style.
        /// </summary>
        private string _captionText = "OAuth Authentication";
        private int _captionX = 17;
        private Color _captionColor = Color.FromArgb(0xFF, 0xFF, 0xFF);
        #endregion

        #region For the Font
        /// <summary>
        /// Font of the caption; _fontStyle starts as Regular and changes only for the values bold,
        /// regular or italic.
        /// </summary>
        private string _fontFamily = "Segoe UI";
        /// <summary>
        /// Also used as the label height and in the caption's vertical position.
        /// </summary>
        private int _fontSize = 12;
        private FontStyle _fontStyle;
        #endregion

        #region For the buttons
        /// <summary>
        /// Right margin of the close button. The width and height apply to all three buttons, and
        /// each button is made one pixel smaller than them.
        /// </summary>
        private int _btnX = 2;
        private int _btnW = 24;
        private int _btnH = 24;
        #endregion

        #region For the maximize-button
        /// <summary>
        /// When false, both the maximize and the minimize buttons are hidden.
        /// </summary>
        private bool _hasBtnMaximize = true;
        #endregion

        /// <summary>
        /// The form's BackColor swaps between these two colors on Activated and Deactivate.
        /// </summary>
        private readonly Color _activeCaptionColor = SystemColors.GradientActiveCaption;
        private readonly Color _inactiveCaptionColor = SystemColors.GradientInactiveCaption;

        /// <summary>
        /// OAuth - Browser
        /// </summary>
        /// <param name="url">This url is the browser AuthorizationUrl</param>
        /// <param name="callback">The callback url. Do not include variables in the url, for example ?login=true</param>
        /// <param name="method">The method to obtain the authorization code</param>
        /// <param name="xmlBuffer">XML-buffer with the styles</param>
        public WebBrowser(string url, string callback, Func<string, bool> method, string xmlBuffer = null)
        {
            // The controls must exist before Init runs, because Init sizes, restyles and hides
            // them.
            InitializeComponent();
            Init(xmlBuffer);
            _callback = callback;
            _getAuthorizationCodeMethod = method;
            
            // Keeps page script errors from raising dialogs over the sign-in page.
            ctlWebBrowser.ScriptErrorsSuppressed = true;
            // Cookie persistence is switched off before any page is requested.
            SuppressWininetBehavior();
            // Deletes all cookies by executing a JavaScript-snippet
            ctlWebBrowser.Navigate("javascript:void((function(){var a,b,c,e,f;f=0;a=document.cookie.split('; ');for(e=0;e<a.length&&a[e];e++){f++;for(b='.'+location.host;b;b=b.replace(/^(?:%5C.|[^%5C.]+)/,'')){for(c=location.pathname;c;c=c.replace(/.$/,'')){document.cookie=(a[e]+'; domain='+b+'; path='+c+'; expires='+new Date((new Date()).getTime()-1e11).toGMTString());}}}})())");

            // Hooked before the sign-in page is requested, so every completed load is checked,
            // including the redirect to the callback.
            ctlWebBrowser.DocumentCompleted += OnDocumentCompleted;
            ctlWebBrowser.Navigate(url);
            // None marks that no result exists yet; FormClosing turns a result that is still None
            // into Cancel.
            DialogResult = DialogResult.None;
        }

        /// <summary>
        /// Walks the XML fragment node by node and copies the attributes of each recognized element
        /// (names compared case-insensitively) into the style fields; unknown elements and
        /// attributes are skipped. A null or empty buffer keeps every default and leaves _custom
        /// false. A missing or empty attribute keeps the current value, but a present value that
        /// fails TryParse overwrites the field with 0 or false. For example, border="thick" gives a
        /// border width of 0.
        /// </summary>
        private void ReadStyle(string xmlBuffer)
        {
            if (!string.IsNullOrEmpty(xmlBuffer))
            {
                try
                {
                    TextReader tr = new StringReader(xmlBuffer);
                    // Fragment conformance accepts several top-level elements with no wrapping
                    // root element.
                    XmlReader xReader = XmlReader.Create(tr, XmlReaderSettingsInit());
                    while (!xReader.EOF)
                    {
                        if (xReader.NodeType == XmlNodeType.Element
                            && string.Compare(xReader.Name, "webbrowser", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // Field 1 : form's properties
                            var str = xReader.GetAttribute("resizable");
                            if (!string.IsNullOrEmpty(str))
                            {
                                bool.TryParse(str, out _resizable);
                            }

                            str = xReader.GetAttribute("border");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _borderWidth);
                            }

                            str = xReader.GetAttribute("bcolor");
                            if (!string.IsNullOrEmpty(str))
                            {
                                // A malformed color gives null, and the default color stays.
                                var color = fromRgb(str);
                                if (color != null)
                                {
                                    _borderBackColor = color.Value;
                                }
                            }
                        }

                        else if (xReader.NodeType == XmlNodeType.Element
                                 && string.Compare(xReader.Name, "titlebar", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var str = xReader.GetAttribute("height");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _titleBarHeight);
                            }

                            str = xReader.GetAttribute("tbcolor");
                            if (!string.IsNullOrEmpty(str))
                            {
                                var color = fromRgb(str);
                                if (color != null)
                                {
                                    _topBackColor = color.Value;
                                }
                            }

                            str = xReader.GetAttribute("bbcolor");
                            if (!string.IsNullOrEmpty(str))
                            {
                                var color = fromRgb(str);
                                if (color != null)
                                {
                                    _bottomBackColor = color.Value;
                                }
                            }
                        }
                        else if (xReader.NodeType == XmlNodeType.Element
                                 && string.Compare(xReader.Name, "icon", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var str = xReader.GetAttribute("visible");
                            if (!string.IsNullOrEmpty(str))
                            {
                                bool.TryParse(str, out _hasIcon);
                            }

                            str = xReader.GetAttribute("image");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _iconImage = Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("posx");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _iconX);
                            }

                            str = xReader.GetAttribute("width");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _iconW);
                            }

                            str = xReader.GetAttribute("height");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _iconH);
                            }
                        }
                        else if (xReader.NodeType == XmlNodeType.Element
                                 && string.Compare(xReader.Name, "caption", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var str = xReader.GetAttribute("text");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _captionText = str;
                            }

                            str = xReader.GetAttribute("posx");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _captionX);
                            }

                            str = xReader.GetAttribute("fcolor");
                            if (!string.IsNullOrEmpty(str))
                            {
                                var color = fromRgb(str);
                                if (color != null)
                                {
                                    _captionColor = color.Value;
                                }
                            }
                        }
                        else if (xReader.NodeType == XmlNodeType.Element
                                 && string.Compare(xReader.Name, "font", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var str = xReader.GetAttribute("family");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _fontFamily = str;
                            }

                            str = xReader.GetAttribute("size");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _fontSize);
                            }

                            str = xReader.GetAttribute("style");
                            if (!string.IsNullOrEmpty(str))
                            {
                                // Any other style value leaves the previous font style unchanged.
                                if ("bold".Equals(str, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    _fontStyle = FontStyle.Bold;
                                }
                                else if ("regular".Equals(str, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    _fontStyle = FontStyle.Regular;
                                }
                                else if ("italic".Equals(str, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    _fontStyle = FontStyle.Italic;
                                }
                            }
                        }
                        else if (xReader.NodeType == XmlNodeType.Element
                                 && string.Compare(xReader.Name, "buttons", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var str = xReader.GetAttribute("rmargin");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _btnX);
                            }

                            // Extra gap in pixels added between neighboring buttons.
                            str = xReader.GetAttribute("offset");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _btnOffset);
                            }

                            str = xReader.GetAttribute("width");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _btnW);
                            }

                            str = xReader.GetAttribute("height");
                            if (!string.IsNullOrEmpty(str))
                            {
                                int.TryParse(str, out _btnH);
                            }
                        }
                        else if (xReader.NodeType == XmlNodeType.Element
                                 && string.Compare(xReader.Name, "closebutton",
                                     StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var str = xReader.GetAttribute("image");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnCloseImage = Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("himage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnCloseHImage = Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("pimage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnClosePImage = Base64ToImage(str);
                            }
                        }
                        else if (xReader.NodeType == XmlNodeType.Element
                                 && string.Compare(xReader.Name, "maximizebutton",
                                     StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var str = xReader.GetAttribute("visible");
                            if (!string.IsNullOrEmpty(str))
                            {
                                bool.TryParse(str, out _hasBtnMaximize);
                            }

                            // maximize-button
                            str = xReader.GetAttribute("image");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnMaximizeImage = Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("himage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnMaximizeHImage = Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("pimage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnMaximizePImage = Base64ToImage(str);
                            }

                            // restore-button
                            str = xReader.GetAttribute("rimage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnRestoreImage = Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("rhimage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnRestoreHImage = Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("rpimage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnRestorePImage = Base64ToImage(str);
                            }
                        }
                        else if (xReader.NodeType == XmlNodeType.Element
                                 && string.Compare(xReader.Name, "minimizebutton",
                                     StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            var str = xReader.GetAttribute("visible");
                            if (!string.IsNullOrEmpty(str))
                            {
                                bool.TryParse(str, out _hasBtnMinimize);
                            }

                            // minimize-button
                            str = xReader.GetAttribute("image");
                            if (!string.IsNullOrEmpty(str))
                            {
                                _btnMinimizeImage = Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("himage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                Base64ToImage(str);
                            }

                            str = xReader.GetAttribute("pimage");
                            if (!string.IsNullOrEmpty(str))
                            {
                                Base64ToImage(str);
                            }

                        }

                        // Advances one node per pass; without this call the loop would never reach
                        // EOF.
                        xReader.Read();
                    }
                    xReader.Close();
                    // Reached only if nothing above threw. If parsing fails part-way, the fields
                    // already assigned keep their values, but _custom stays false.
                    _custom = true;
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so a bad style never stops the window from
                    // opening.
                    Logger.TraceException(ex);
                }
            }
        }

        /// <summary>
        /// Accepts exactly three comma-separated integers, trimmed, taken as red, green and blue in
        /// that order; "10, 20, 30" gives R10 G20 B30. Any other count or a non-integer part yields
        /// null. So does a component outside 0 to 255, because Color.FromArgb then throws and the
        /// exception is caught here.
        /// </summary>
        private Color? fromRgb(string argb)
        {
            if (!string.IsNullOrEmpty(argb))
            {
                var rgb = argb.Split(new []{','});
                if (rgb.Length == 3)
                {
                    try
                    {
                        int r, g, b;
                        if (int.TryParse(rgb[0].Trim(), out g) && int.TryParse(rgb[1].Trim(), out b) &&
                            int.TryParse(rgb[2].Trim(), out r))
                        {
                            return Color.FromArgb(g, b, r);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.TraceException(ex);
                    }
                }
            }

            return null;
        }

        protected XmlReaderSettings XmlReaderSettingsInit()
        {
            // Ignoring whitespace and comments means ReadStyle's checks never see those nodes.
            var settings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                IgnoreWhitespace = true,
                IgnoreComments = true
            };
            return settings;
        }


        /// <summary>
        /// Must run after InitializeComponent. Without a usable style, the browser fills the client
        /// area under the normal window frame and the painted-chrome controls are hidden. With a
        /// style, the system caption is removed, and the browser, title label and buttons are laid
        /// out inside the painted title bar and border.
        /// </summary>
        private void Init(string xmlBuffer)
        {
            ReadStyle(xmlBuffer);

            if (!_custom)
            {
                ctlWebBrowser.Location = new Point(0, 0);
                ctlWebBrowser.Height = ClientSize.Height;
                ctlWebBrowser.Width = ClientSize.Width;
                lblTitle.Visible = false;
                btnClose.Visible = false;
                btnMaximize.Visible = false;
                btnMinimize.Visible = false;
            }
            else
            {
                if (_resizable)
                {
                    // With a sizable frame, an empty Text and no control box, the form shows no
                    // system caption bar, which leaves room for the painted one.
                    ControlBox = false;
                    MaximizeBox = false;
                    MinimizeBox = false;
                    Text = "";
                }
                else
                {
                    FormBorderStyle = FormBorderStyle.None;
                }

                // Body
                ctlWebBrowser.Location = new Point(_borderWidth, _titleBarHeight);
                // With the designer's 1008 by 730 client area and the defaults 29 and 1, the
                // browser sits at (1, 29) and is 1006 wide by 700 high.
                ctlWebBrowser.Height = ClientSize.Height - _titleBarHeight - _borderWidth;
                ctlWebBrowser.Width = ClientSize.Width - 2 * _borderWidth;

                // Title
                var font = new Font(_fontFamily, _fontSize, _fontStyle);
                // Places the caption near the top of the bar using integer division. With height
                // 29 and size 12 this gives (29 - 12) / 2 - 12 / 2 = 8 - 6 = 2.
                var titleTop = (_titleBarHeight - _fontSize) / 2 - _fontSize / 2;

                lblTitle.Font = font;
                lblTitle.Location = new Point(_captionX, titleTop);
                lblTitle.Text = _captionText;

                lblTitle.Font = font;
                lblTitle.Height = _fontSize;
                lblTitle.Margin = new Padding(0);
                lblTitle.Padding = new Padding(0);
                lblTitle.TextAlign = ContentAlignment.TopLeft;

                lblTitle.BackColor = Color.Transparent;
                lblTitle.ForeColor = _captionColor;

                // Buttons
                var buttonTop = (_titleBarHeight - _btnH) / 2;

                // Close-button
                btnClose.Image = _btnCloseImage;
                btnClose.Height = _btnH - 1;
                btnClose.Width = _btnW - 1;
                btnClose.Text = "";
                // The buttons are centered vertically, (29 - 24) / 2 = 2, and the close button
                // sits at the right edge: 1008 - (2 + 24) = 982.
                btnClose.Location = new Point(ClientSize.Width - (_btnX + _btnW), buttonTop);

                // Maximize-button
                if (_hasBtnMaximize)
                {
                    btnMaximize.Image = _btnMaximizeImage;
                    btnMaximize.Height = _btnH - 1;
                    btnMaximize.Width = _btnW - 1;
                    btnMaximize.Text = "";
                    // One button width and one offset further left than close; the defaults give
                    // 1008 - (2 + 48 + 0) = 958.
                    btnMaximize.Location = new Point(ClientSize.Width - (_btnX + 2 * _btnW + _btnOffset), buttonTop);
                }
                else
                {
                    btnMaximize.Visible = false;
                }

                // Minimize-button
                if (_hasBtnMaximize && _hasBtnMinimize)
                {
                    // Shown only together with the maximize button, because its position reserves
                    // the maximize slot.
                    btnMinimize.Image = _btnMinimizeImage;
                    btnMinimize.Height = _btnH - 1;
                    btnMinimize.Width = _btnW - 1;
                    btnMinimize.Text = "";
                    // Two widths and two offsets further left than close; the defaults give 1008 -
                    // (2 + 72 + 0) = 934.
                    btnMinimize.Location =
                        new Point(ClientSize.Width - (_btnX + 3 * _btnW + 2 * _btnOffset), buttonTop);
                }
                else
                {
                    btnMinimize.Visible = false;
                }
            }
        }

        /// <summary>
        /// Paints the title-bar gradient and then fills everything below it with the border color.
        /// The browser covers the middle, so only strips _borderWidth wide stay visible. The base
        /// background is never painted.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Any drawing exception is swallowed, so a style value that makes drawing fail cannot
            // break painting.
            try
            {
                var rect = new Rectangle(0, 0, ClientSize.Width, _titleBarHeight);

                // An angle of 90 degrees makes the gradient run from top to bottom.
                using (var b = new LinearGradientBrush(rect, _topBackColor, _bottomBackColor, 90))
                {
                    e.Graphics.FillRectangle(b, rect);
                }

                rect.Intersect(lblTitle.Bounds);

                // Fill the borders
                if (_borderWidth > 0)
                {
                    // Filled only when the border width is positive; with 0 the area below the
                    // title bar is left unpainted here.
                    rect = new Rectangle(0, _titleBarHeight, ClientSize.Width, ClientSize.Height - _titleBarHeight);

                    using (var b = new SolidBrush(_borderBackColor))
                    {
                        e.Graphics.FillRectangle(b, rect);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Passes the address of a stack int, which needs the unsafe block, and uses a handle of 0.
        /// If the call fails, only a message box is shown and the window still opens.
        /// </summary>
        private static void SuppressWininetBehavior()
        {
            const int INTERNET_OPTION_SUPPRESS_BEHAVIOR = 81;
            const int INTERNET_SUPPRESS_COOKIE_PERSIST = 3;

            unsafe
            {
                int optionValue = INTERNET_SUPPRESS_COOKIE_PERSIST;
                int* optionPtr = &optionValue;
                var success = InternetSetOption(0, INTERNET_OPTION_SUPPRESS_BEHAVIOR, new IntPtr((void*)optionPtr), sizeof(int));
                if (!success)
                {
                    MessageBox.Show("Something went wrong !>?");
                }
            }
        }

        /// <summary>
        /// Ignores loads whose absolute URI does not start with _callback. On a match the delegate
        /// gets the whole URL, query included, and its answer sets Yes or No; an ICException counts
        /// as No. Any other exception leaves the result unset and propagates. The finally block
        /// still closes the form and ends the thread's message loop, so FormClosing then records
        /// Cancel.
        /// </summary>
        private void OnDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            var url = e.Url.AbsoluteUri;

            if (!url.StartsWith(_callback))
            {
                // Not our callback url.
                return;
            }

            try
            {
                DialogResult = _getAuthorizationCodeMethod.Invoke(url)
                    ? DialogResult.Yes
                    : DialogResult.No;
            }
            catch (ICException)
            {
                DialogResult = DialogResult.No;
            }
            finally
            {
                Close();
                Application.ExitThread();
            }
        }

        /// <summary>
        /// Runs on every close path: a result already set by the callback is kept, and anything
        /// else becomes Cancel. It also ends the message loop of the thread running the form.
        /// </summary>
        private void WebBrowser_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.None)
            {
                DialogResult = DialogResult.Cancel;
            }
            Application.ExitThread();
        }

        /// <summary>
        /// Toggles the minimized state, remembering whether the window was Normal or Maximized so
        /// the next click restores that state.
        /// </summary>
        private void btnMinimize_Click(object sender, EventArgs e)
        {
            if (WindowState != FormWindowState.Minimized)
            {
                _previousWindowsState = WindowState;
                WindowState = FormWindowState.Minimized;
            }
            else
            {
                WindowState = _previousWindowsState;
            }
        }

        /// <summary>
        /// Shows the maximize image after returning to Normal and the restore image while
        /// maximized, so the icon names the next action.
        /// </summary>
        private void btnMaximize_Click(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Maximized)
            {
                btnMaximize.Image = _btnMaximizeImage;
                WindowState = FormWindowState.Normal;
            }
            else
            {
                btnMaximize.Image = _btnRestoreImage;
                WindowState = FormWindowState.Maximized;
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Prefers the style image and turns it into a native icon handle; the cast requires the
        /// decoded image to be a Bitmap. Otherwise it extracts icon index 0 from the executable and
        /// returns the small version.
        /// </summary>
        private Icon GetIcon()
        {

            if (_iconImage != null)
            {
                Bitmap b = (Bitmap)_iconImage;
                IntPtr ip = b.GetHicon();
                return Icon.FromHandle(ip);
            }

            IntPtr p;
            IntPtr p2;
            ExtractIconEx(System.Windows.Forms.Application.ExecutablePath, 0, out p, out p2, 1);
            return Icon.FromHandle(p2);
        }

        /// <summary>
        /// Draws the icon at the styled position and size when it is enabled, creating it only
        /// once, and then lets the base class paint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            if (_hasIcon)
            {
                if (_icon == null)
                {
                    _icon = GetIcon();
                }
                pe.Graphics.DrawIcon(_icon, new Rectangle(_iconX, _iconY, _iconW, _iconH));
            }
            base.OnPaint(pe);
        }

        /// <summary>
        /// The form's back color follows focus, switching to the system's active caption color
        /// here.
        /// </summary>
        private void WebBrowser_Activated(object sender, EventArgs e)
        {
            BackColor = _activeCaptionColor;
        }

        private void WebBrowser_Deactivate(object sender, EventArgs e)
        {
            BackColor = _inactiveCaptionColor;
        }

        private void btnClose_MouseEnter(object sender, EventArgs e)
        {
            btnClose.Image = _btnCloseHImage;
        }

        private void btnClose_MouseLeave(object sender, EventArgs e)
        {
            btnClose.Image = _btnCloseImage;
        }

        /// <summary>
        /// The hover image depends on the window state; while Minimized the image is left
        /// unchanged.
        /// </summary>
        private void btnMaximize_MouseEnter(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Normal)
            {
                btnMaximize.Image = _btnMaximizeHImage;
            }
            else if (WindowState == FormWindowState.Maximized)
            {
                btnMaximize.Image = _btnRestoreHImage;
            }
        }

        private void btnMaximize_MouseLeave(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Normal)
            {
                btnMaximize.Image = _btnMaximizeImage;
            }
            else if (WindowState == FormWindowState.Maximized)
            {
                btnMaximize.Image = _btnRestoreImage;
            }
        }

        /// <summary>
        /// Shows the pressed image while the mouse is down; on mouse-up the hover image returns,
        /// since the pointer is still over the button.
        /// </summary>
        private void btnClose_MouseDown(object sender, MouseEventArgs e)
        {
            btnClose.Image = _btnClosePImage;
        }

        private void btnClose_MouseUp(object sender, MouseEventArgs e)
        {
            btnClose.Image = _btnCloseHImage;
        }

        /// <summary>
        /// Pressed image for the current state, maximize when Normal and restore when Maximized.
        /// </summary>
        private void btnMaximize_MouseDown(object sender, MouseEventArgs e)
        {
            if (WindowState == FormWindowState.Normal)
            {
                btnMaximize.Image = _btnMaximizePImage;
            }
            else if (WindowState == FormWindowState.Maximized)
            {
                btnMaximize.Image = _btnRestorePImage;
            }
        }

        private void btnMaximize_MouseUp(object sender, MouseEventArgs e)
        {
            if (WindowState == FormWindowState.Normal)
            {
                btnMaximize.Image = _btnMaximizeHImage;
            }
            else if (WindowState == FormWindowState.Maximized)
            {
                btnMaximize.Image = _btnRestoreHImage;
            }
        }

        /// <summary>
        /// Releases the designer container and its components before the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls created by InitializeComponent; Init later restyles, moves or hides them.
        /// </summary>
        private global::System.ComponentModel.IContainer components;
        private System.Windows.Forms.WebBrowser ctlWebBrowser;
        private DrareNo.Base.DragMoveProvider dragMoveProvider;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnMaximize;
        private DrareNo.Base.CustomLabel lblTitle;
        private System.Windows.Forms.Button btnMinimize;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ctlWebBrowser = new System.Windows.Forms.WebBrowser();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnMaximize = new System.Windows.Forms.Button();
            this.btnMinimize = new System.Windows.Forms.Button();
            this.lblTitle = new DrareNo.Base.CustomLabel();
            this.dragMoveProvider = new DrareNo.Base.DragMoveProvider(this.components);
            this.SuspendLayout();
            // 
            // ctlWebBrowser
            // 
            this.ctlWebBrowser.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ctlWebBrowser.Location = new System.Drawing.Point(0, 27);
            this.ctlWebBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.ctlWebBrowser.Name = "ctlWebBrowser";
            this.ctlWebBrowser.ScrollBarsEnabled = false;
            this.ctlWebBrowser.Size = new System.Drawing.Size(1008, 705);
            this.ctlWebBrowser.TabIndex = 0;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.Location = new System.Drawing.Point(969, 2);
            this.btnClose.Margin = new System.Windows.Forms.Padding(0);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(27, 19);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "C";
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            this.btnClose.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnClose_MouseDown);
            this.btnClose.MouseEnter += new System.EventHandler(this.btnClose_MouseEnter);
            this.btnClose.MouseLeave += new System.EventHandler(this.btnClose_MouseLeave);
            this.btnClose.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnClose_MouseUp);
            // 
            // btnMaximize
            // 
            this.btnMaximize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnMaximize.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.btnMaximize.FlatAppearance.BorderSize = 0;
            this.btnMaximize.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnMaximize.Location = new System.Drawing.Point(936, 2);
            this.btnMaximize.Name = "btnMaximize";
            this.btnMaximize.Size = new System.Drawing.Size(27, 19);
            this.btnMaximize.TabIndex = 2;
            this.btnMaximize.Text = "M";
            this.btnMaximize.UseVisualStyleBackColor = true;
            this.btnMaximize.Click += new System.EventHandler(this.btnMaximize_Click);
            this.btnMaximize.MouseDown += new System.Windows.Forms.MouseEventHandler(this.btnMaximize_MouseDown);
            this.btnMaximize.MouseEnter += new System.EventHandler(this.btnMaximize_MouseEnter);
            this.btnMaximize.MouseLeave += new System.EventHandler(this.btnMaximize_MouseLeave);
            this.btnMaximize.MouseUp += new System.Windows.Forms.MouseEventHandler(this.btnMaximize_MouseUp);
            // 
            // btnMinimize
            // 
            this.btnMinimize.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnMinimize.FlatAppearance.BorderSize = 0;
            this.btnMinimize.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnMinimize.Location = new System.Drawing.Point(903, 2);
            this.btnMinimize.Name = "btnMinimize";
            this.btnMinimize.Size = new System.Drawing.Size(27, 19);
            this.btnMinimize.TabIndex = 5;
            this.btnMinimize.Text = "m";
            this.btnMinimize.UseVisualStyleBackColor = true;
            this.btnMinimize.Click += new System.EventHandler(this.btnMinimize_Click);
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Location = new System.Drawing.Point(25, 5);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(117, 17);
            this.lblTitle.TabIndex = 4;
            this.lblTitle.Text = "OAuth Authentication";
            this.lblTitle.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            this.lblTitle.UseCompatibleTextRendering = true;
            // 
            // WebBrowser
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            this.ClientSize = new System.Drawing.Size(1008, 730);
            this.Controls.Add(this.btnMinimize);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.btnMaximize);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.ctlWebBrowser);
            this.dragMoveProvider.SetEnableDragMove(this, true);
            this.Name = "WebBrowser";
            this.Text = "OAuth Authentication";
            this.Activated += new System.EventHandler(this.WebBrowser_Activated);
            this.Deactivate += new System.EventHandler(this.WebBrowser_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WebBrowser_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
